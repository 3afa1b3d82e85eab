/*
 * Mirrors Windows Terminal Services session calls: getting the active console session, querying a
 * user token and session information, and freeing returned memory.
 */
namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// Members take implicit values from zero in this order, matching the native info class, so
    /// inserting or reordering members changes the query that is sent.
    /// </summary>
    public enum WTS_INFO_CLASS
    {
        WTSInitialProgram,
        WTSApplicationName,
        WTSWorkingDirectory,
        WTSOEMId,
        WTSSessionId,
        WTSUserName,
        WTSWinStationName,
        WTSDomainName,
        WTSConnectState,
        WTSClientBuildNumber,
        WTSClientName,
        WTSClientDirectory,
        WTSClientProductId,
        WTSClientHardwareId,
        WTSClientAddress,
        WTSClientDisplay,
        WTSClientProtocolType,
        WTSIdleTime,
        WTSLogonTime,
        WTSIncomingBytes,
        WTSOutgoingBytes,
        WTSIncomingFrames,
        WTSOutgoingFrames,
        WTSClientInfo,
        WTSSessionInfo
    }

    public interface IWindowsTerminalServicesProxy
    {
        uint GetActiveConsoleSessionId();

        bool QueryUserToken(uint sessionId, out nint token);

        bool QuerySessionInformation(nint hServer, uint sessionId, WTS_INFO_CLASS wtsInfoClass, out nint ppBuffer, out int pBytesReturned);

        /// <summary>
        /// Releases native buffers such as the ppBuffer returned by QuerySessionInformation.
        /// </summary>
        void FreeMemory(nint pointer);
    }
}
