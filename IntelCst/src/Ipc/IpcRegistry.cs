using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Intel.Cst.Ipc
{
    /// <summary>
    /// Reads IPC switches: on Windows from the service's registry parameters, elsewhere from the
    /// environment variable of the same name. Null when the value is not set.
    /// </summary>
    class IpcRegistry : IIpcRegistry
    {
        private const string SERVICE_PARAMETERS_PATH = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\IntelCstService\Parameters";

        public string GetRegistryValue(string key)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Registry.GetValue(SERVICE_PARAMETERS_PATH, key, null)?.ToString();
            }

            return Environment.GetEnvironmentVariable(key);
        }
    }
}
