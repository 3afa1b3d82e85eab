/*
 * Windows variant of the settings file store. It takes the configuration directory from the
 * directory manager and creates the directory if it is missing. A new file is created with a
 * security descriptor owned by the process identity and carrying the directory manager's access
 * rules. An existing file is opened read-write and exclusive, leaving its access rules unchanged.
 */
using Microsoft.Extensions.Logging;
using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;

namespace Intel.Cst.Core.Conf
{
    [SupportedOSPlatform("windows")]
    internal class WindowsFileManager : FileManager
    {
        private readonly IWindowsIdentityHelper windowsIdentityHelper;

        private readonly IConfigDirectoryManager configDirectoryManager;

        private readonly string configDir;

        private const FileSystemRights CONFIG_FILE_RIGHTS = FileSystemRights.FullControl;

        protected override string ConfigDir => configDir;

        public WindowsFileManager(ILoggerFactory loggerFactory, IWindowsIdentityHelper windowsIdentityHelper, ILinkedFileChecker linkedFileChecker, IConfigDirectoryManager configDirectoryManager) : base(loggerFactory, linkedFileChecker, configDirectoryManager)
        {
            this.windowsIdentityHelper = windowsIdentityHelper;
            this.configDirectoryManager = configDirectoryManager;

            configDir = configDirectoryManager.GetActiveConfigurationDirectory();

            DirectoryInfo directory = new(this.configDir);
            if (!directory.Exists)
            {
                configDirectoryManager.CreateConfigurationDirectory(directory);
            }
        }

        /// <inheritdoc/>
        protected override FileStream OpenStream(FileInfo path)
        {
            FileStream stream;
            // FileInfo caches the Exists result on its first read. The base GetDefaultStream
            // therefore still sees the state from before creation and knows to seed a new file
            // with defaults.
            if (!path.Exists)
            {
                FileSystemSecurity security = new FileSecurity();

                // Change the owner.
                security.SetOwner(this.windowsIdentityHelper.ProcessIdentity);

                // Update the security object to have the correct access rights.
                this.configDirectoryManager.AddConfigDirectoryFileSystemSecurity(ref security);

                // OpenOrCreate still succeeds if the file appears after the Exists check.
                // FileShare.None keeps other handles out while this stream is open.
                stream = path.Create(
                    FileMode.OpenOrCreate,
                    FileSystemRights.FullControl,
                    FileShare.None,
                    1024,
                    FileOptions.Asynchronous,
                    (FileSecurity)security);
            }
            else
            {
                stream = path.Open(FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }

            return stream;
        }
    }
}
