namespace Intel.Cst.Core.SensorEvent;

/// <summary>
/// This event is raised when the user enters or leaves a call.
/// </summary>
public class CallEvent : AbstractSensorEvent
{
    public readonly bool UserInCall;

    public CallEvent(bool userInCall, IClock clock = null) : base(clock)
    {
        UserInCall = userInCall;
    }
}
