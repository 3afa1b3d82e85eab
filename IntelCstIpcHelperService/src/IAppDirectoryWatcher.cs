/*
 * Abstracts a file system watcher that reports created and deleted entries under a path, so it can
 * be started or stopped on demand.
 */
namespace Intel.Cst.Ipc.HelperService
{
    public interface IAppDirectoryWatcher
    {
        bool EnableRaisingEvents { get; set; }
        bool IncludeSubdirectories { get; set; }

        string Path { get; set; }

        NotifyFilters NotifyFilter { get; set; }

        event FileSystemEventHandler Created;
        event FileSystemEventHandler Deleted;

        void StartWatcher(string filePath);

        void StopWatcher();
    }
}
