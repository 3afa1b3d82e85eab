using System;
using System.Runtime.InteropServices;

namespace Intel.Cst.Core.Util.PowerConfig
{
    /// <summary>
    /// Writes a setting into the active power scheme for both AC and DC and re-applies the scheme
    /// so it takes effect. Windows only: on Linux there is no power scheme and nothing is done.
    /// </summary>
    internal class PowerConfigHelper : IPowerConfigHelper
    {
        private readonly ILogger<PowerConfigHelper> logger;
        private readonly IPowerConfigProxy powerConfigProxy;

        public PowerConfigHelper(ILogger<PowerConfigHelper> logger, IPowerConfigProxy powerConfigProxy)
        {
            this.logger = logger;
            this.powerConfigProxy = powerConfigProxy;
        }

        /// <inheritdoc/>
        public void SetActivePowerSetting(Guid subgroup, Guid powerSetting, int value)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                logger.LogTrace($"{nameof(PowerConfigHelper)}.{nameof(SetActivePowerSetting)}() No power scheme on this platform, skipping {powerSetting}.");
                return;
            }

            uint result = powerConfigProxy.GetActivePowerScheme(nint.Zero, out nint activeScheme);
            if (result != 0)
            {
                throw new Exception($"Failed to get the active power scheme! Error {result}");
            }

            try
            {
                int acResult = powerConfigProxy.SetAcPowerValue(nint.Zero, activeScheme, subgroup, powerSetting, value);
                int dcResult = powerConfigProxy.SetDcPowerValue(nint.Zero, activeScheme, subgroup, powerSetting, value);
                if (acResult != 0 || dcResult != 0)
                {
                    throw new Exception($"Failed to write power setting {powerSetting}! Errors AC {acResult}, DC {dcResult}");
                }

                // Re-activating the scheme applies the written values.
                powerConfigProxy.SetActivePowerScheme(nint.Zero, Marshal.PtrToStructure<Guid>(activeScheme));
            }
            finally
            {
                powerConfigProxy.ReleaseHandle(activeScheme);
            }
        }
    }
}
