using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;

namespace Intel.Cst.Core.Conf
{
    /// <summary>
    /// Linux settings location: one system folder for the service, created readable and writable
    /// by its owner (the service account) only. The install path is the folder of the service
    /// binaries, which holds the shipped default ServiceSettings.json.
    /// </summary>
    [SupportedOSPlatform("linux")]
    internal class LinuxConfigDirectoryManager : IConfigDirectoryManager
    {
        private const string CONFIG_DIR = "/etc/welnobex.d";

        /// <summary>
        /// Linux has no LocalService profile; its settings are the active ones.
        /// </summary>
        public string GetLocalServiceConfigurationDirectory()
        {
            return CONFIG_DIR;
        }

        public string GetActiveConfigurationDirectory()
        {
            return CONFIG_DIR;
        }

        /// <summary>
        /// The mode is set at creation (rwx for the owner only), so the folder never exists with
        /// wider permissions.
        /// </summary>
        public void CreateConfigurationDirectory(DirectoryInfo configDirInfo)
        {
            Directory.CreateDirectory(configDirInfo.FullName, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        /// <summary>
        /// Linux files carry no access lists; owner-only modes are set when files are created.
        /// </summary>
        public void AddConfigDirectoryFileSystemSecurity(ref FileSystemSecurity security)
        {
        }

        public string GetInstallPath()
        {
            return AppContext.BaseDirectory;
        }
    }
}
