/*
 * Abstracts directory existence checks, subdirectory listing and directory creation behind one
 * interface.
 */
namespace Intel.Cst.Ipc.HelperService.Util
{
    public interface IDirectoryServices
    {
        bool DirectoryExists(string path);

        string[] GetDirectories(string path);

        object CreateDirectory(string path);
    }
}
