namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// Invalid comes last here, unlike the OS enums, so the default value is NotAttentive.
    /// </summary>
    public enum AttentionStatus
    {
        NotAttentive,
        Disengaged,
        Attentive,
        Invalid
    }
}
