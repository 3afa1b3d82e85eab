namespace Intel.Cst.Core.SensorEvent;

/// <summary>
/// This event is raised when an external monitor is connected or disconnected.
/// </summary>
public class ExternalMonitorEvent : AbstractSensorEvent
{
    public readonly bool hasExternalMonitor;

    public ExternalMonitorEvent(bool hasExternalMonitor, IClock clock = null) : base(clock)
    {
        this.hasExternalMonitor = hasExternalMonitor;
    }
}
