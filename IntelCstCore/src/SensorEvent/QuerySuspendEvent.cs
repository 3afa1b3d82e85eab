namespace Intel.Cst.Core.SensorEvent;

/// <summary>
/// This event is raised by the OpSys when it wants to know if it is an acceptable
/// time to put the system to sleep.
/// </summary>
public class QuerySuspendEvent : AbstractSensorEvent
{
    /// <summary>
    /// Carries no data; the event type and its creation time are the whole message.
    /// </summary>
    public QuerySuspendEvent(IClock clock = null) : base(clock)
    {
    }
}
