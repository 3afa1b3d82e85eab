using System.Runtime.Versioning;

namespace Intel.Cst.Core.Util.Registry
{
    /// <summary>
    /// Reads and writes registry values. The single-argument overloads work under the service's
    /// per-user key <see cref="RegistryConstants.CST_SERVICE_REGISTRY_PATH"/>.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class WindowsRegistryAccessor : IRegistryAccessor
    {
        public string GetRegistryValue(string key)
        {
            return GetRegistryValue(RegistryConstants.CST_SERVICE_REGISTRY_PATH, key);
        }

        public string GetRegistryValue(string rootKey, string subKey)
        {
            // A missing key or value reads as null.
            return Microsoft.Win32.Registry.GetValue(rootKey, subKey, null)?.ToString();
        }

        public bool GetBoolRegistryValue(string rootKey, string subKey)
        {
            // DWORD values count as true when non-zero, string values when they read "true".
            return Convert.ToBoolean(Microsoft.Win32.Registry.GetValue(rootKey, subKey, false));
        }

        public void SetRegistryValue(string subKey, string value)
        {
            SetRegistryValue(RegistryConstants.CST_SERVICE_REGISTRY_PATH, subKey, value);
        }

        public void SetRegistryValue(string rootKey, string subKey, string value)
        {
            Microsoft.Win32.Registry.SetValue(rootKey, subKey, value);
        }
    }
}
