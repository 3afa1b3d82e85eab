namespace Intel.Cst.Core.SensorEvent;

/// <summary>
/// This event is raised when the service hits an error it can't recover from.
/// </summary>
public class NonRecoverableErrorEvent : AbstractSensorEvent
{
    public NonRecoverableErrorEvent(IClock clock = null) : base(clock)
    {
    }
}
