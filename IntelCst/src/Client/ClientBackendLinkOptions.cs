namespace Intel.Cst.Client
{
    /// <summary>
    /// Options for a ClientBackendLink.
    /// </summary>
    public class ClientBackendLinkOptions
    {
        /// <summary>
        /// Upper bound on attempts per command, counting the first one.
        /// </summary>
        public uint MaxRetries { get; }

        public ClientBackendLinkOptions(uint maxRetries)
        {
            MaxRetries = maxRetries;
        }
    }
}
