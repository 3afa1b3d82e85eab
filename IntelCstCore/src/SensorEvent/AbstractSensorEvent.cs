using System;

namespace Intel.Cst.Core.SensorEvent;

/// <summary>
/// Base of every event an event source sends.
/// </summary>
public abstract class AbstractSensorEvent
{
    /// <summary>
    /// Creation time in UTC ticks.
    /// </summary>
    public long CreatedStamp { get; protected set; }

    /// <summary>
    /// An injected clock makes CreatedStamp deterministic in tests; with null the system UTC time
    /// is used.
    /// </summary>
    protected AbstractSensorEvent(IClock clock = null)
    {
        CreatedStamp = null == clock ? DateTime.UtcNow.Ticks : clock.UtcNow.Ticks;
    }
}
