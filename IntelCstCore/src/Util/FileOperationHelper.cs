using System;
using System.IO;

namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// File and directory operations for the pre-checks, over System.IO. Copies overwrite existing
    /// files, so a copy that is repeated after an earlier partial run does not fail.
    /// </summary>
    internal class FileOperationHelper : IFileOperationHelper
    {
        /// <inheritdoc/>
        public void CopyFile(string sourceFile, string destinationFile)
        {
            File.Copy(sourceFile, destinationFile, true);
        }

        /// <inheritdoc/>
        public int CopyFiles(string sourceDirectory, string targetDirectory, Func<FileInfo, bool> filter)
        {
            int copiedFiles = 0;
            foreach (FileInfo file in new DirectoryInfo(sourceDirectory).GetFiles())
            {
                if (filter(file))
                {
                    file.CopyTo(Path.Combine(targetDirectory, file.Name), true);
                    copiedFiles++;
                }
            }

            return copiedFiles;
        }

        /// <inheritdoc/>
        public bool DirectoryExists(string directory)
        {
            return Directory.Exists(directory);
        }

        /// <inheritdoc/>
        public bool DirectoryIsEmpty(string directory)
        {
            return !Directory.EnumerateFileSystemEntries(directory).Any();
        }

        /// <inheritdoc/>
        public void DeleteDirectory(string directory)
        {
            Directory.Delete(directory, true);
        }
    }
}
