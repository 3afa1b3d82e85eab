/*
 * Watches one directory for entries being added and removed, and exposes the inherited
 * FileSystemWatcher through IAppDirectoryWatcher. StartWatcher creates the directory if it is
 * missing, then points the watcher at it and turns on events. StopWatcher only turns events off,
 * so the same instance can be started again later. The explicit interface members pass straight
 * through to the inherited watcher, so consumers can subscribe to events and set filters without
 * depending on FileSystemWatcher itself.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Ipc.HelperService
{
  public class AppDirectoryWatcher : FileSystemWatcher, IAppDirectoryWatcher
  {
    private readonly ILogger<AppDirectoryWatcher> logger;

    public AppDirectoryWatcher(ILogger<AppDirectoryWatcher> logger)
    {
      this.logger = logger;
    }
    public void StartWatcher(String filePath)
    {
      if (!Directory.Exists(filePath))
      {
        // A failed creation is only logged. The next step then usually fails too, because
        // FileSystemWatcher rejects a Path that does not exist, and that failure is logged as
        // well.
        try
        {
          Directory.CreateDirectory(filePath);
        }
        catch (Exception e)
        {
          logger.LogError($"{nameof(AppDirectoryWatcher)}.{nameof(StartWatcher)}() No app directory exists on this system and Windows was not able to create one: {e}");
        }
      }
      try
      {
        Path = filePath;
        EnableRaisingEvents = true;
      }
      catch (Exception e)
      {
        logger.LogError($"{nameof(AppDirectoryWatcher)}.{nameof(StartWatcher)}() Unable to watch application directory: {e}");
      }
    }

    public void StopWatcher()
    {
      EnableRaisingEvents = false;
    }
 
    bool IAppDirectoryWatcher.EnableRaisingEvents {
      get => EnableRaisingEvents;
      set => EnableRaisingEvents = value;
    }
    bool IAppDirectoryWatcher.IncludeSubdirectories
    {
      get => IncludeSubdirectories;
      set => IncludeSubdirectories = value;
    }

    string IAppDirectoryWatcher.Path
    {
      get => Path;
      set => Path = value;
    }

    NotifyFilters IAppDirectoryWatcher.NotifyFilter
    {
      get => NotifyFilter;
      set => NotifyFilter = value;
    }
    event FileSystemEventHandler IAppDirectoryWatcher.Created
    {
      add => Created += value;
      remove => Created -= value;
    }

    event FileSystemEventHandler IAppDirectoryWatcher.Deleted
    {
      add => Deleted += value;
      remove => Deleted -= value;
    }

  }
}
