/*
 * Flags whether the user name is in a failed state; the optional clock goes to the base.
 */
namespace Intel.Cst.Core.SensorEvent;

public class UserNameFailureEvent : AbstractSensorEvent
{
    public readonly bool userNameInFailState;

    public UserNameFailureEvent(bool userNameFailed, IClock clock = null) : base(clock)
    {
        this.userNameInFailState = userNameFailed;
    }
}
