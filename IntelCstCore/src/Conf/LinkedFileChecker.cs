using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace Intel.Cst.Core.Conf;

/// <summary>
/// Linked File Checker Class. This class is in charge of validating if the user config file has 
/// any file links or not.
/// </summary>
internal class LinkedFileChecker : ILinkedFileChecker
{
    [DllImport(@"kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(
     string lpFileName,
     [MarshalAs(UnmanagedType.U4)] FileAccess dwDesiredAccess,
     [MarshalAs(UnmanagedType.U4)] FileShare dwShareMode,
     nint lpSecurityAttributes,
     [MarshalAs(UnmanagedType.U4)] FileMode dwCreationDisposition,
     [MarshalAs(UnmanagedType.U4)] FileAttributes dwFlagsAndAttributes,
     nint hTemplateFile);

    [DllImport(@"kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out BY_HANDLE_FILE_INFORMATION lpFileInformation);

    private struct BY_HANDLE_FILE_INFORMATION
    {
        public uint FileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    /// <summary>
    ///  Check if file is hard-linked
    /// </summary>
    /// <param name="activeFile"></param>
    /// <returns>file type is hard link</returns>
    public bool IsFileHardLinked(FileInfo activeFile)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // kernel32 exists only on Windows; elsewhere the link count comes from stat. File.Exists
            // is used rather than activeFile.Exists, whose cached answer FileManager reads later.
            return File.Exists(activeFile.FullName) && new Mono.Unix.UnixFileInfo(activeFile.FullName).LinkCount > 1;
        }

        // Opening read-only with read sharing; if the file cannot be opened the method reports no
        // hard link.
        using (var safeFileHandle1 = CreateFile(activeFile.FullName, FileAccess.Read, FileShare.Read, nint.Zero, FileMode.Open, FileAttributes.Archive, nint.Zero))
        {
            if (!safeFileHandle1.IsInvalid)
            {
                BY_HANDLE_FILE_INFORMATION informationByHandle;
                informationByHandle = new BY_HANDLE_FILE_INFORMATION();
                GetFileInformationByHandle(safeFileHandle1, out informationByHandle);
                // A file with a single directory entry has NumberOfLinks of 1; anything above
                // means the same data is reachable through another path. The return value of
                // GetFileInformationByHandle is not checked, so on failure the zeroed struct
                // yields false.
                return informationByHandle.NumberOfLinks > 1;
            }
        }
        return false;
    }

    /// <summary>
    ///  Check if file is sym-linked
    /// </summary>
    /// <param name="activeFile"></param>
    /// <returns>file type is sym link</returns>
    public bool IsFileSymLinked(FileInfo activeFile)
    {
        // LinkTarget is non-null only for symbolic links and junctions, so a regular file returns
        // false.
        string? linkedTarget = activeFile.LinkTarget;
        return (linkedTarget != null);
    }
}
