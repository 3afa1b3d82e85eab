namespace Intel.Ipf.CoreLib
{
    /// <summary>
    /// Constants shared by IPF clients
    /// </summary>
    public static class IpfConstants
    {
        /// <summary>
        /// Return codes under the meaning the clients give them
        /// </summary>
        public static class IpfReturnCodes
        {
            public const ReturnCode DENIED = ReturnCode.NotAuthorised;
            public const ReturnCode TIMEOUT = ReturnCode.StatusReqTimedOut;
            public const ReturnCode SESSION_DISCONNECT = ReturnCode.StatusTerminated;
        }
    }
}
