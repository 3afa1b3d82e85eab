using Intel.Cst.Core.EventSource.Composite;

namespace Intel.Cst.Core.SensorEvent;

/// <summary>
/// This event is raised when Face ID support or enrollment changes.
/// </summary>
public class FaceIdCapabilityChangedEvent : AbstractSensorEvent
{
    public readonly FaceIdCapability faceIdCapability;

    public FaceIdCapabilityChangedEvent(FaceIdCapability faceIdCapability, IClock clock = null) : base(clock)
    {
        this.faceIdCapability = faceIdCapability;
    }
}
