/*
 * Declares registry lookups: a value search under a base path, and a nullable app path.
 */
namespace Intel.Cst.Ipc.HelperService
{
    public interface IHelperServiceRegistryUtility
    {
        bool DoesKeyValueExistByName(string keyValueToFind, string propToCheck, string basePath, string keyFilter = "");
        string? GetSoftwareAppPathFromRegistry();
    }
}
