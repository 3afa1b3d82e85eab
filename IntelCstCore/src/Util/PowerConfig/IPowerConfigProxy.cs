using System;

namespace Intel.Cst.Core.Util.PowerConfig
{
    public interface IPowerConfigProxy
    {
        /// <summary>
        /// Retrieves the identifier of the active power scheme.
        /// </summary>
        uint GetActivePowerScheme(nint userRootPowerKey, out nint activePolicyGuid);
        /// <summary>
        /// The SetAcPowerValue function sets the AC value index for the specified group of power settings in the specified power scheme.
        /// </summary>
        /// <param name="rootPowerKey">
        /// An optional handle to a predefined registry key or a reserve object handle that specifies user-specific indexes.
        /// </param>
        int SetAcPowerValue(
            nint rootPowerKey,
            nint schemeGuid,
            Guid subGroupOfPowerSettingsGuid,
            Guid powerSettingGuid,
            int acValueIndex);

        /// <summary>
        /// The battery counterpart of SetAcPowerValue. The last parameter holds the DC index even
        /// though it is named acValueIndex.
        /// </summary>
        int SetDcPowerValue(
            nint rootPowerKey,
            nint schemeGuid,
            Guid subGroupOfPowerSettingsGuid,
            Guid powerSettingGuid,
            int acValueIndex);

        /// <summary>
        /// Activates a power scheme.
        /// </summary>
        int SetActivePowerScheme(
            nint rootPowerKey,
            Guid schemeGuid);

        /// <summary>
        /// Releases the given handle.
        /// </summary>
        nint ReleaseHandle(nint handle);
    }
}
