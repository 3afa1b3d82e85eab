using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// Thin wrapper over the Windows service control manager API (advapi32). Only called on Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class WindowsServiceControlManagerProxy : IWindowsServiceControlManagerProxy
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeleteService(SafeHandle hService);

        /// <inheritdoc/>
        public bool DeleteWindowsService(SafeHandle serviceHandle)
        {
            return DeleteService(serviceHandle);
        }
    }
}
