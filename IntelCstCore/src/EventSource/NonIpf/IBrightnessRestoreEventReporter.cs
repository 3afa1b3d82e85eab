/*
 * Defines the sink that receives completed brightness restore events.
 */
using Intel.Cst.Core.SensorEvent;

namespace Intel.Cst.Core.EventSource.NonIpf
{
    internal interface IBrightnessRestoreEventReporter
    {
        void ReportBrightnessRestore(BrightnessRestoreCompleteEvent evt);
    }
}
