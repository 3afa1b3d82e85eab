namespace Intel.Cst.Core.SensorEvent;

/// <summary>
/// This event is raised when the system enters or leaves connected standby.
/// </summary>
public class ConnectedStandbyEvent : AbstractSensorEvent
{
    public readonly bool enteredConnectedStandby;

    public ConnectedStandbyEvent(bool enteredConnectedStandby, IClock clock = null) : base(clock)
    {
        this.enteredConnectedStandby = enteredConnectedStandby;
    }
}
