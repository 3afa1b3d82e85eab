using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Runtime.Versioning;

namespace Intel.Cst.Core.Conf
{
    [SupportedOSPlatform("linux")]
    internal class LinuxFileManager : FileManager
    {
        private readonly string configDir;

        protected override string ConfigDir => configDir;

        public LinuxFileManager(ILoggerFactory loggerFactory, ILinkedFileChecker linkedFile, IConfigDirectoryManager directoryManager) : base(loggerFactory, linkedFile, directoryManager)
        {
            // /etc/welnobex.d, from LinuxConfigDirectoryManager.
            configDir = directoryManager.GetActiveConfigurationDirectory();

            DirectoryInfo directory = new(this.configDir);
            if (!directory.Exists)
            {
                // The directory is created when missing, so OpenStream can create files in it.
                directoryManager.CreateConfigurationDirectory(directory);
            }
        }

        /// <inheritdoc/>
        protected override FileStream OpenStream(FileInfo path)
        {
            // path.Exists is read before the file is created, as on Windows: FileInfo keeps that
            // first answer, and GetDefaultStream relies on it to seed a new file with defaults.
            FileStreamOptions options = new()
            {
                Mode = FileMode.OpenOrCreate,
                Access = FileAccess.ReadWrite,
                // FileShare.None gives this stream exclusive use of the file until it is disposed.
                Share = FileShare.None,
            };
            if (!path.Exists)
            {
                // A new file is readable and writable by its owner only.
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            }

            return path.Open(options);
        }
    }
}
