/*
 * Implements the registry interface as thin pass-throughs to Microsoft.Win32.RegistryKey, so each
 * method behaves as the matching framework call.
 */
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace Intel.Cst.Ipc.HelperService.Util
{
    /// <summary>
    /// Marks the class Windows-only so platform analyzers flag calls from code not guarded for
    /// Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class RegistryKeyUtility : IRegistryKeyUtility
    {
        public RegistryKey OpenBaseKey(RegistryHive registryHive, RegistryView registryView)
        {
            // The view picks the 32-bit or 64-bit registry on 64-bit Windows.
            return RegistryKey.OpenBaseKey(registryHive, registryView);
        }

        public RegistryKey OpenSubKey(RegistryKey registryKey, string name)
        {
            // Opens the subkey read-only and returns null when it does not exist.
            return registryKey.OpenSubKey(name);
        }

        public string[] GetSubKeyNames(RegistryKey registryKey)
        {
            return registryKey.GetSubKeyNames();
        }

        public object GetValue(RegistryKey registryKey, string property)
        {
            // Returns null when the named value is absent.
            return registryKey.GetValue(property);
        }
    }
}
