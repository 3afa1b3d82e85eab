using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Intel.Cst.Core.Conf
{
    internal abstract class FileManager : IFileManager
    {
        protected readonly ILogger<FileManager> logger;
        private readonly ILinkedFileChecker linkedFile;
        private readonly IConfigDirectoryManager directoryManager;
        private const string DEFAULT_FILE_NAME = @"ServiceSettings.json";

        protected abstract string ConfigDir { get; }

        /// <summary>
        /// Open the specified config file for reading and writing
        /// </summary>
        /// <param name="path">Path to the file to open</param>
        /// <returns>FileSystemStream with RW access</returns>
        protected abstract FileStream OpenStream(FileInfo path);

        /// <inheritdoc/>
        public FileHandle GetDefaultStream()
        {
            FileInfo settingsFile = new(Path.Combine(this.ConfigDir, DEFAULT_FILE_NAME));

            // A hard- or sym-linked settings file is deleted before opening, so settings are never
            // read from or written through a link to another file.
            if (this.linkedFile.IsFileHardLinked(settingsFile) || this.linkedFile.IsFileSymLinked(settingsFile))
            {
                this.logger.LogTrace($"{nameof(FileManager)}.{nameof(this.GetDefaultStream)}(): Deleting linked file {settingsFile.Name}.");
                settingsFile.Delete(); // Explicitly delete linked file and repopulate with default settings.
            }

            FileStream fileStream = this.OpenStream(settingsFile);

            try
            {
                // An empty new default file is filled from the installed copy, and the position is
                // reset so callers read from the start.
                if (!settingsFile.Exists)
                {
                    FileInfo defaultFile = new (Path.Join(this.directoryManager.GetInstallPath(), DEFAULT_FILE_NAME));
                    using (var defaultStream = defaultFile.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        defaultStream.CopyTo(fileStream);
                        fileStream.Position = 0;
                    }
                }
            }
            catch(Exception)
            {
                // On any failure the stream is closed and the exception rethrown; the half-written
                // file stays on disk.
                fileStream.Dispose(); // Don't continue with potentially corrupt file state.
                throw;
            }
            
            return new FileHandle("default", fileStream);
        }

        protected FileManager(ILoggerFactory loggerFactory, ILinkedFileChecker linkedFile, IConfigDirectoryManager directoryManager)
        {
            this.logger = loggerFactory.CreateLogger<FileManager>();
            this.linkedFile = linkedFile;
            this.directoryManager = directoryManager;
        }

        /// <inheritdoc/>
        public FileHandle GetUserStream(string username)
        {
            if  (String.IsNullOrEmpty(username))
            {
                throw new ArgumentException("Cannot get user settings for a blank user!", nameof(username));
            }

            // Round-tripping through UTF-8 replaces any unpaired surrogate with U+FFFD; other
            // names come back unchanged.
            string encodedUsername = Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(username));

            FileInfo settingsFile = new(Path.Combine(this.ConfigDir, $"{encodedUsername}_{DEFAULT_FILE_NAME}"));

            // A new file will be created below if specified settingsFile doesn't exist. We use the existence of the
            // file state now to determine whether we should copy over default settings after creating the new file.
            bool shouldCopyDefaultsAfterCreation = !settingsFile.Exists;

            if (this.linkedFile.IsFileHardLinked(settingsFile) || this.linkedFile.IsFileSymLinked(settingsFile))
            {
                this.logger.LogTrace($"{nameof(FileManager)}.{nameof(this.GetUserStream)}(): Deleting linked file {settingsFile.Name}.");
                settingsFile.Delete(); // Explicitly delete linked file and repopulate with default settings.
                // A deleted linked file counts as new and is seeded with defaults.
                shouldCopyDefaultsAfterCreation = true;
            }

            FileStream fileStream = this.OpenStream(settingsFile);

            try
            {
                if (shouldCopyDefaultsAfterCreation)
                {
                    // The user file is seeded from the default settings file. The default stream
                    // is disposed right after copying, which releases its exclusive share.
                    using (var defaultStream = this.GetDefaultStream().Stream)
                    {
                        defaultStream.CopyTo(fileStream);
                    }

                    fileStream.Position = 0;
                }
            }
            catch(Exception)
            {
                fileStream.Dispose(); // Don't continue with potentially corrupt file state.
                throw;
            }

            return new FileHandle("active", fileStream);
        }

        /// <inheritdoc/>
        public List<FileHandle> GetAllUserStreams()
        {
            string defaultFile = Path.Combine(this.ConfigDir, DEFAULT_FILE_NAME);
            List<FileHandle> outHandles = new();
            // The pattern needs an underscore before ServiceSettings.json, so the default file
            // itself is never listed.
            string[] filenames = Directory.GetFiles(this.ConfigDir, $"*_{DEFAULT_FILE_NAME}");
            foreach (var filename in filenames)
            {
                var file = new FileInfo(filename);
                if (this.linkedFile.IsFileHardLinked(file) || this.linkedFile.IsFileSymLinked(file))
                {
                    // Explicitly delete and repopulate linked files. An empty settings file for a user
                    // should never exist, so user should only ever have an inactive linked file if
                    // the default file was linked to it.
                    this.logger.LogTrace($"{nameof(FileManager)}.{nameof(this.GetAllUserStreams)}(): Deleting linked file {file.Name}.");
                    file.Delete();
                    // The linked file is replaced with a copy of the current default settings
                    // file, overwriting it.
                    File.Copy(defaultFile, file.FullName, true);
                }

                string username = Path.GetFileNameWithoutExtension(filename);
                // The name is the file name minus its "_ServiceSettings" suffix, e.g.
                // "user1_ServiceSettings.json" gives "user1".
                username = username.Substring(0, username.Length - "_ServiceSettings".Length);

                // Each handle holds an open, unshared stream; the caller must dispose them all.
                outHandles.Add(new FileHandle(username, OpenStream(file)));
            }

            return outHandles;
        }
    }
}
