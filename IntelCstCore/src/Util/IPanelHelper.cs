/*
 * Asks the panel whether it supports low or zero refresh rates, returned as a tuple, and whether
 * it supports touch pause scan.
 */
using System.Threading.Tasks;

namespace Intel.Cst.Core.Util
{
    #region INTERFACES

    public interface IPanelHelper
    {
        Task<(bool lowRefreshRateCapable, bool zeroRefreshRateCapable)> GetAdaptiveRefreshRateCapability();

        Task<bool> GetTouchPauseScanCapability();

    }

    #endregion INTERFACES

}
