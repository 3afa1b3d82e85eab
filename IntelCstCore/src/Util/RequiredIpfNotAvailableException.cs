namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// Thrown when a command has no IPF configuration the platform supports.
    /// </summary>
    public class RequiredIpfNotAvailableException : Exception
    {
        public RequiredIpfNotAvailableException() : base("The required IPF command is not available on this platform!")
        {
        }
    }
}
