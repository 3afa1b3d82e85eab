/*
 * Wraps the file-system steps for copying files between directories and for inspecting or removing
 * directories. CopyFiles takes a FileInfo predicate to choose which files are copied, and it
 * returns an int.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Util
{
    #region INTERFACES

    public interface IFileOperationHelper
    {
        void CopyFile(string sourceFile, string destinationFile);

        int CopyFiles(string sourceDirectory, string targetDirectory, Func<FileInfo, bool> filter);

        bool DirectoryExists(string directory);

        bool DirectoryIsEmpty(string directory);

        void DeleteDirectory(string directory);
    }

    #endregion INTERFACES
}
