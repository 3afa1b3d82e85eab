namespace Intel.Cst.Core.SensorEvent;

/// <summary>
/// This event is raised by the OS when their sensors change privacy status.
/// 
/// This event will be sent by OS Proximity Sensor, OS Presence Sensor when that particuilar sensor is in active mode.
/// </summary>
public class OsSensingActiveEvent : AbstractSensorEvent
{
    public bool isHupEnabled;

    /// <summary>
    /// The clock is optional; without one the creation time is taken from the system clock.
    /// </summary>
    public OsSensingActiveEvent(
        bool isHupEnabled,
        IClock clock = null) : base(clock)
    {
        // The field is public and not readonly, so a handler can change it after construction.
        this.isHupEnabled = isHupEnabled;
    }
}
