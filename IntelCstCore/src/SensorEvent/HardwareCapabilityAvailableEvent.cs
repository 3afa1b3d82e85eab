namespace Intel.Cst.Core.SensorEvent;

/// <summary>
/// This event is raised when a hardware capability of type T becomes known.
/// </summary>
public class HardwareCapabilityAvailableEvent<T> : AbstractSensorEvent
{
    public readonly T Capability;

    public HardwareCapabilityAvailableEvent(T capability, IClock clock = null) : base(clock)
    {
        Capability = capability;
    }
}
