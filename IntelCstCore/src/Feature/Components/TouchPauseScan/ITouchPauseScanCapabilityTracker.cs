/*
 * Receives changes in whether the panel supports touch pause scan.
 */
namespace Intel.Cst.Core.Feature.Components.TouchPauseScan
{
    internal interface ITouchPauseScanCapabilityTracker
    {
        void ReportTouchPauseScanCapabilityChange(bool capable);
    }
}
