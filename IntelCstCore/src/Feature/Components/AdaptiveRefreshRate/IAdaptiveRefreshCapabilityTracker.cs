/*
 * Receives changes in the panel's low and zero refresh-rate capability.
 */
namespace Intel.Cst.Core.Feature.Components.AdaptiveRefreshRate
{
    internal interface IAdaptiveRefreshCapabilityTracker
    {
        void ReportAdaptiveRefreshCapabilityChange(bool lowRefreshRateCapable, bool zeroRefreshRateCapable);
    }
}
