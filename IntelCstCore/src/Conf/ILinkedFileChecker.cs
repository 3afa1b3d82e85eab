/*
 * Declares checks for whether a given file is hard linked or symbolically linked.
 */
using System.IO;

namespace Intel.Cst.Core.Conf
{
    internal interface ILinkedFileChecker
    {
        bool IsFileHardLinked(FileInfo activeFile);
        bool IsFileSymLinked(FileInfo activeFile);
    }
}
