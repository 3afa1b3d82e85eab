using System;
using System.Runtime.InteropServices;

namespace Intel.Cst.Core.Util.PowerConfig
{
    /// <summary>
    /// Thin wrapper over the Windows power management API (powrprof). Only called on Windows;
    /// Linux has no power scheme.
    /// </summary>
    internal class PowerConfigProxy : IPowerConfigProxy
    {
        [DllImport("powrprof.dll")]
        private static extern uint PowerGetActiveScheme(nint UserRootPowerKey, out nint ActivePolicyGuid);

        [DllImport("powrprof.dll")]
        private static extern uint PowerWriteACValueIndex(nint RootPowerKey, nint SchemeGuid, ref Guid SubGroupOfPowerSettingsGuid, ref Guid PowerSettingGuid, int AcValueIndex);

        [DllImport("powrprof.dll")]
        private static extern uint PowerWriteDCValueIndex(nint RootPowerKey, nint SchemeGuid, ref Guid SubGroupOfPowerSettingsGuid, ref Guid PowerSettingGuid, int DcValueIndex);

        [DllImport("powrprof.dll")]
        private static extern uint PowerSetActiveScheme(nint UserRootPowerKey, ref Guid SchemeGuid);

        [DllImport("kernel32.dll")]
        private static extern nint LocalFree(nint hMem);

        /// <inheritdoc/>
        public uint GetActivePowerScheme(nint userRootPowerKey, out nint activePolicyGuid)
        {
            return PowerGetActiveScheme(userRootPowerKey, out activePolicyGuid);
        }

        /// <inheritdoc/>
        public int SetAcPowerValue(nint rootPowerKey, nint schemeGuid, Guid subGroupOfPowerSettingsGuid, Guid powerSettingGuid, int acValueIndex)
        {
            return (int)PowerWriteACValueIndex(rootPowerKey, schemeGuid, ref subGroupOfPowerSettingsGuid, ref powerSettingGuid, acValueIndex);
        }

        /// <inheritdoc/>
        public int SetDcPowerValue(nint rootPowerKey, nint schemeGuid, Guid subGroupOfPowerSettingsGuid, Guid powerSettingGuid, int acValueIndex)
        {
            return (int)PowerWriteDCValueIndex(rootPowerKey, schemeGuid, ref subGroupOfPowerSettingsGuid, ref powerSettingGuid, acValueIndex);
        }

        /// <inheritdoc/>
        public int SetActivePowerScheme(nint rootPowerKey, Guid schemeGuid)
        {
            return (int)PowerSetActiveScheme(rootPowerKey, ref schemeGuid);
        }

        /// <inheritdoc/>
        public nint ReleaseHandle(nint handle)
        {
            return LocalFree(handle);
        }
    }
}
