/*
 * Declares reporting of dim-complete events and brightness-restore events, each passed as its
 * event object.
 */
using Intel.Cst.Core.SensorEvent;

namespace Intel.Cst.Core.EventSource.NonIpf
{
    interface IBrightnessEventReporter
    {
        void ReportDimComplete(DimCompleteEvent evt);
        void ReportBrightnessRestore(BrightnessRestoreEvent evt);
    }
}
