namespace Intel.Cst.Core.SensorEvent;

/// <summary>
/// This event is raised when the screen brightness has been restored.
/// </summary>
public class BrightnessRestoreCompleteEvent : AbstractSensorEvent
{
    public BrightnessRestoreCompleteEvent(IClock clock = null) : base(clock)
    {
    }
}
