/*
 * Checks whether a Windows service exists, stops it within a millisecond timeout, and deletes it.
 * Deletion at the service control manager level goes through a proxy that takes a SafeHandle.
 */
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Util
{
    #region INTERFACES

    public interface IServiceController
    {
        bool DoesServiceExist(string serviceName);

        void StopService(string serviceName, double millisecondTimeout);

        void DeleteService(string serviceName);
    }

    public interface IWindowsServiceControlManagerProxy
    {
        bool DeleteWindowsService(SafeHandle serviceHandle);
    }

    #endregion INTERFACES
}
