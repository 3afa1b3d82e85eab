namespace Intel.Cst.Core.SensorEvent;

/// <summary>
/// This event is raised when the battery percentage changes.
/// </summary>
public class BatteryPercentageEvent : AbstractSensorEvent
{
    public readonly uint? newPercentage;

    public BatteryPercentageEvent(uint? newPercentage, IClock clock = null) : base(clock)
    {
        this.newPercentage = newPercentage;
    }
}
