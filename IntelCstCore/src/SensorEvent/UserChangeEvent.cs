/*
 * Records a switch between two users, keeping the previous and new user names exactly as given,
 * with no checks.
 */
namespace Intel.Cst.Core.SensorEvent;

public class UserChangeEvent : AbstractSensorEvent
{
    public readonly string previousUser;
    public readonly string newUser;

    public UserChangeEvent(string previousUser, string newUser, IClock clock = null) : base(clock)
    {
        this.previousUser = previousUser;
        this.newUser = newUser;
    }
}
