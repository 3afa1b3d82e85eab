using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// Thin wrapper over the Windows Terminal Services API (wtsapi32) and the console session
    /// lookup in kernel32. Only called on Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class WindowsTerminalServicesProxy : IWindowsTerminalServicesProxy
    {
        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint SessionId, out nint phToken);

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformationW", SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(nint hServer, uint SessionId, WTS_INFO_CLASS WTSInfoClass, out nint ppBuffer, out int pBytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(nint pMemory);

        /// <inheritdoc/>
        public uint GetActiveConsoleSessionId()
        {
            return WTSGetActiveConsoleSessionId();
        }

        /// <inheritdoc/>
        public bool QueryUserToken(uint sessionId, out nint token)
        {
            return WTSQueryUserToken(sessionId, out token);
        }

        /// <inheritdoc/>
        public bool QuerySessionInformation(nint hServer, uint sessionId, WTS_INFO_CLASS wtsInfoClass, out nint ppBuffer, out int pBytesReturned)
        {
            return WTSQuerySessionInformation(hServer, sessionId, wtsInfoClass, out ppBuffer, out pBytesReturned);
        }

        /// <inheritdoc/>
        public void FreeMemory(nint pointer)
        {
            WTSFreeMemory(pointer);
        }
    }
}
