using System;

namespace Intel.Cst.Core.Util.PowerConfig
{
    public interface IPowerConfigHelper
    {
        /// <summary>
        /// Sets a power setting in the active power scheme.
        /// </summary>
        void SetActivePowerSetting(
            Guid subgroup,
            Guid powerSetting,
            int value);
    }
}
