/*
 * Turns changes in the watched directory into ApplicationChanged notifications sent over the IPC
 * client. The constructor subscribes to the shared watcher's Created and Deleted events and limits
 * it to top-level file and directory names; it does not start the watcher. Init sends one
 * notification at startup, and each later addition or removal sends another. No notification
 * carries a payload, so the receiver has to check again what is installed.
 */
using System.IO;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Ipc.HelperService
{
  internal class AppMonitor : IAppMonitor
  {
    private readonly ILogger<AppMonitor> logger;
    private readonly WelnoBexIpcHelperService ipcClient;

    public AppMonitor(
      ILogger<AppMonitor> logger,
      WelnoBexIpcHelperService ipcClient,
      IAppDirectoryWatcher fileSystemWatcher
    )
    {
      this.ipcClient = ipcClient;
      this.logger = logger;

      fileSystemWatcher.Created += OnApplicationAdded;
      fileSystemWatcher.Deleted += OnApplicationRemoved;
      fileSystemWatcher.IncludeSubdirectories = false;
      fileSystemWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName;
    }
    
    public void Init()
    {
      logger.LogDebug("Helper service is available for an application check.");
      ipcClient.SendHelperServiceNotification(NotificationType.ApplicationChanged);
    }
    
    /// <summary>
    /// FileSystemWatcher raises this on a thread-pool thread, so notifications can be sent from
    /// several threads at once.
    /// </summary>
    private void OnApplicationAdded(object source, FileSystemEventArgs e)
    {
      logger.LogTrace("Addition to the application directory detected.");
      ipcClient.SendHelperServiceNotification(NotificationType.ApplicationChanged);
    }

    private void OnApplicationRemoved(object source, FileSystemEventArgs e)
    {
      logger.LogTrace("Removal from the application directory detected.");
      ipcClient.SendHelperServiceNotification(NotificationType.ApplicationChanged);
    }
  }
}
