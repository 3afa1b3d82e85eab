using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Runtime.Versioning;

namespace Intel.Cst.Core.Conf
{
    [SupportedOSPlatform("linux")]
    internal class LinuxFileManager : FileManager
    {
        protected override string ConfigDir => "/etc/welnobex.d";

        public LinuxFileManager(ILoggerFactory loggerFactory, ILinkedFileChecker linkedFile, IConfigDirectoryManager directoryManager) : base(loggerFactory, linkedFile, directoryManager) { }

        /// <inheritdoc/>
        protected override FileStream OpenStream(FileInfo path)
        {
            // Any call that has to open a settings file on Linux ends in
            // PlatformNotSupportedException.
            throw new PlatformNotSupportedException();
        }
    }
}
