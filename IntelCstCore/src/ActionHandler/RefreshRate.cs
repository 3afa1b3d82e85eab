namespace Intel.Cst.Core.ActionHandler
{
    //Used to communicate the refresh rate when switching OSPM between S0 & Connected Standby
    public enum RefreshRate
    {
        /// <summary>
        /// Starts at 1, so the default value 0 is not a defined member.
        /// </summary>
        FullRefreshRate = 1,
        LowRefreshRate,
        ZeroRefreshRate
    }
}
