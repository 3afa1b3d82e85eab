namespace Intel.Cst.Client
{
    /// <summary>
    /// Represents information returned when the CST Service (backend) is started or recovered.
    /// </summary>
    public class CstConnectionInfo
    {
        /// <summary>
        /// SDK Version retrieved by the client (user application).
        /// </summary>
        public string ServiceSdkVersion { get; set; }
    }
}
