/*
 * Declares ways to locate the configuration directories and install path, create a configuration
 * directory, and adjust a FileSystemSecurity passed by reference.
 */
using System.IO;
using System.Security.AccessControl;

namespace Intel.Cst.Core.Conf
{
    public interface IConfigDirectoryManager
    {
        string GetLocalServiceConfigurationDirectory();
        string GetActiveConfigurationDirectory();
        void CreateConfigurationDirectory(DirectoryInfo configDirInfo);
        void AddConfigDirectoryFileSystemSecurity(ref FileSystemSecurity security);
        string GetInstallPath();
    }
}
