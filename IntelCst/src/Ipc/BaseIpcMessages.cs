namespace Intel.Cst.Ipc
{
    internal static class MessageTransportConstants
    {
        // Pipe names
        public const string HELPER_SERVICE_PIPE_NAME = "IntelCstHelperServicePipe";
        /// <summary>
        /// Server and client must use identical names to find each other's pipe.
        /// </summary>
        public const string USER_CLIENT_PIPE_NAME = "IntelCstServicePipe";

        // Debug-only named pipes for CstSdkTool and CstTestHarnessTool internal
        // Timer streaming, not to be shipped / used in production
        internal const string DEBUG_PIPE_NAME = "IntelCstServiceTimerPipe";
        internal const string DEBUG_PIPE_REGISTRY_KEY = "EnableCstTimerPipe";
        /// <summary>
        /// The debug pipe allows one connection at a time.
        /// </summary>
        internal const int MAX_DEBUG_PIPE_CONNECTIONS = 1;

        // Tolerances
        public const int MAX_USER_CLIENT_PIPE_CONNECTIONS = 16;
        public const int MAX_HELPER_SERVICE_PIPE_CONNECTIONS = 1;
        /// <summary>
        /// Named pipe server instances are capped at 16 user clients and 1 helper service.
        /// </summary>
        public const int MAX_USER_CLIENT_PIPE_CONNECTION_RETRIES = 1;
        //For sane clients, if the teams service is ready, we would get connected within couple of retires with in retry success interval.
        //Keep high enough, but not too high interval of 300 ms, which together for 4 retries will be 1.2s - relevant for sensing thread.
        public const int MAX_HELPER_SERVICE_PIPE_CONNECTION_RETRIES = 4;
        /// <summary>
        /// 4 helper retries at 300 ms is about 1.2 s of waiting in total.
        /// </summary>
        public const int USER_CLIENT_RETRY_DELAY_IN_MILLISECONDS = 300;
        // Keep high enough, but not too high interval of 300 ms which should not skew too much on logs
        public const int HELPER_SERVICE_RETRY_DELAY_IN_MILLISECONDS = 300;
        /// <summary>
        /// 300000 ms is 5 minutes.
        /// </summary>
        public const int FAILSAFE_INSTANCE_GENERATION_DELAY = 300000;
    }

    /// <summary>
    /// Client Connection Status
    /// </summary>
    /// <param name="isConnected"> Client Connection Status</param>
    internal delegate void IpcClientConnectionChange(bool isConnected);

    /// <summary>
    /// Server Connection Status
    /// </summary>
    /// <param name="isConnected">Server Connection Status</param>
    internal delegate void IpcConnectionChange(long sessionId, string username, bool isConnected);

    /// <summary>
    /// SDK level Connection Status
    /// </summary>
    /// <param name="isConnected">Connection Status</param>
    public delegate void SdkIpcConnectionChange(long sessionId, string username, bool isConnected);
}
