/*
 * Command handler that answers two IPC questions: whether an application is installed for the
 * current user, and whether a tracked audio stream is active. The install check reads the app path
 * from the locator, asks the file utility first and the locator's registry lookup second. The
 * first time it sees a non-empty path, it starts the shared directory watcher on that path. The
 * audio answer is the flag last stored in the shared AudioStreamSession.
 */
using System;

namespace Intel.Cst.Ipc.HelperService
{
  public class HelperServiceWorker: ICommandHandler
  {
    private readonly IHelperServiceFileUtility helperServiceFileUtility;
    private readonly IHelperServiceApplicationLocator helperServiceRegistryUtility; 
    private readonly IAudioStreamSession audioStreamSession;
    private readonly IAppDirectoryWatcher fileSystemWatcher;
    private bool appMonitorEnabled = false;
    private readonly object appMonitorLock = new object();

    public HelperServiceWorker(
      IHelperServiceFileUtility helperServiceFileUtility,
      IHelperServiceApplicationLocator helperServiceRegistryUtility,
      IAudioStreamSession audioStreamSession,
      IAppDirectoryWatcher fileSystemWatcher
    )
    {
      this.helperServiceFileUtility = helperServiceFileUtility;
      this.helperServiceRegistryUtility = helperServiceRegistryUtility;
      this.audioStreamSession = audioStreamSession;
      this.fileSystemWatcher = fileSystemWatcher;
    }

    public bool ApplicationIsInstalledForCurrentUser(string targetApplication)
    {
      bool found = false;
      string pathToApplication = helperServiceRegistryUtility.GetSoftwareAppPath();

      // An empty or null path returns false without any check and without starting the watcher.
      if (!String.IsNullOrEmpty(pathToApplication))
      {
        bool foundAppInRegistry = false;
        // First, check if the target application is installed
        bool foundAppInFile = helperServiceFileUtility.DoesSoftwareExistByAppPath(pathToApplication, targetApplication);

        // Second, if the application isn't installed, check if it's registered with an AppX filter as a backup check
        if (!foundAppInFile)
        {
          foundAppInRegistry = helperServiceRegistryUtility.DoesSoftwareExistByName(targetApplication, "AppX");
        }

        // Start monitoring the app install location.
        lock (appMonitorLock)
        {
          // Checking appMonitorEnabled under appMonitorLock makes the watcher start only once,
          // however many checks run at the same time. StopApplicationMonitor clears the flag, so
          // the next check starts watching again on the path it reads at that time.
          if (!appMonitorEnabled)
          {
            fileSystemWatcher.StartWatcher(pathToApplication);
            appMonitorEnabled = true;
          }
        }

        // Set the result.
        found = foundAppInFile || foundAppInRegistry;
      }

      return found;
    }

    public void StopApplicationMonitor()
    {
      lock (appMonitorLock)
      {
        if (appMonitorEnabled)
        {
          fileSystemWatcher.StopWatcher();
          appMonitorEnabled = false;
        }
      }
    }
    public bool AudioStreamIsActiveForCurrentUser()
    {
      return audioStreamSession.GetAudioStreamActive();
    }
  }
}
