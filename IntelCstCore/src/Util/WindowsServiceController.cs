using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// Looks up, stops and deletes Windows services through
    /// <see cref="System.ServiceProcess.ServiceController"/>; the deletion itself goes through the
    /// service control manager proxy. Only called on Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class WindowsServiceController : IServiceController
    {
        private readonly ILogger<WindowsServiceController> logger;
        private readonly IWindowsServiceControlManagerProxy scmProxy;

        public WindowsServiceController(ILogger<WindowsServiceController> logger, IWindowsServiceControlManagerProxy scmProxy)
        {
            this.logger = logger;
            this.scmProxy = scmProxy;
        }

        /// <inheritdoc/>
        public bool DoesServiceExist(string serviceName)
        {
            return System.ServiceProcess.ServiceController.GetServices()
                .Any(service => string.Equals(service.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
        }

        /// <inheritdoc/>
        public void StopService(string serviceName, double millisecondTimeout)
        {
            using var service = new System.ServiceProcess.ServiceController(serviceName);
            if (service.Status != ServiceControllerStatus.Stopped)
            {
                logger.LogTrace($"{nameof(WindowsServiceController)}.{nameof(StopService)}() Stopping service {serviceName}");
                service.Stop();
                // Throws System.ServiceProcess.TimeoutException when the service is not stopped in time.
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(millisecondTimeout));
            }
        }

        /// <inheritdoc/>
        public void DeleteService(string serviceName)
        {
            using var service = new System.ServiceProcess.ServiceController(serviceName);
            // Each read of ServiceHandle opens a new handle, which is closed here.
            using SafeHandle serviceHandle = service.ServiceHandle;
            if (!scmProxy.DeleteWindowsService(serviceHandle))
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            }
        }
    }
}
