/*
 * Wraps registry reads behind an interface: open a base key, descend through subkeys, then list
 * subkey names or read values.
 */
using Microsoft.Win32;

namespace Intel.Cst.Ipc.HelperService.Util
{
    public interface IRegistryKeyUtility
    {
        RegistryKey OpenBaseKey(RegistryHive registryHive, RegistryView registryView);

        RegistryKey OpenSubKey(RegistryKey registryKey, string name);

        string[] GetSubKeyNames(RegistryKey registryKey);

        object GetValue(RegistryKey registryKey, string property);
    }
}
