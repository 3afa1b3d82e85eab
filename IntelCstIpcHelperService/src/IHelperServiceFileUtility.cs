/*
 * Declares a check for an entry matching a name under a software directory.
 */
namespace Intel.Cst.Ipc.HelperService
{
    public interface IHelperServiceFileUtility
    {
        bool DoesSoftwareExistByAppPath(string softwarePath, string appNameToFind);
    }
}
