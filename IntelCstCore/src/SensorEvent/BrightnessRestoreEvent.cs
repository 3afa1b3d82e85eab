namespace Intel.Cst.Core.SensorEvent;

/// <summary>
/// This event is raised when a feature asks for the screen brightness to be restored.
/// </summary>
public class BrightnessRestoreEvent : AbstractSensorEvent
{
    public readonly Type SourceFeature;

    public BrightnessRestoreEvent(Type sourceFeature, IClock clock = null) : base(clock)
    {
        SourceFeature = sourceFeature;
    }
}
