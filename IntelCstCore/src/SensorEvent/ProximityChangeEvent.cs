namespace Intel.Cst.Core.SensorEvent;

using Intel.Cst.Core.Query;

/// <summary>
/// This event is raised by piat when there is is a change in the Human
/// Proximity
/// 
/// This event will be sent by OS Proximity Sensor, OS Presence Sensor,
/// and others.
/// </summary>
public class ProximityChangeEvent : AbstractSensorEvent
{
    public readonly uint Proximity;

    /// <summary>
    /// Proximity is unsigned, so a negative reading cannot be represented here.
    /// </summary>
    public ProximityChangeEvent(uint newProximity, IClock clock = null) : base(clock)
    {
        this.Proximity = newProximity;
    }
}
