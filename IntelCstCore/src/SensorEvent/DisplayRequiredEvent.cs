namespace Intel.Cst.Core.SensorEvent;

/// <summary>
/// This event is raised when the display becomes required or no longer required.
/// </summary>
public class DisplayRequiredEvent : AbstractSensorEvent
{
    public readonly bool required;

    public DisplayRequiredEvent(bool required, IClock clock = null) : base(clock)
    {
        this.required = required;
    }
}
