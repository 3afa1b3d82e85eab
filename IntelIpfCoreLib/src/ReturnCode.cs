namespace Intel.Ipf.CoreLib
{
    /// <summary>
    /// Status codes returned by the IPF core API. Codes at or above <see cref="EFIRST"/> are errors.
    /// </summary>
    public enum ReturnCode : uint
    {
        /// <summary>
        /// The call succeeded
        /// </summary>
        Success = 0,
        /// <summary>
        /// Alias of <see cref="Success"/>
        /// </summary>
        SUCCESS = Success,
        /// <summary>
        /// Alias of <see cref="Success"/> for command results
        /// </summary>
        CommandSuccess = Success,
        /// <summary>
        /// First error code
        /// </summary>
        EFIRST = 1000,
        /// <summary>
        /// The server refused this client
        /// </summary>
        NotAuthorised = 1001,
        /// <summary>
        /// The request timed out
        /// </summary>
        StatusReqTimedOut = 1200,
        /// <summary>
        /// The response buffer is too small for the answer
        /// </summary>
        StatusRcvBufferTooSmall = 1300,
        /// <summary>
        /// The session was terminated
        /// </summary>
        StatusTerminated = 1400,
    }
}
