namespace Intel.Cst.Core.SensorEvent;

/// <summary>
/// This event is raised when a dim started by a feature has reached its target brightness.
/// </summary>
public class DimCompleteEvent : AbstractSensorEvent
{
    public readonly Type SourceFeature;
    public readonly float DimTarget;

    public DimCompleteEvent(Type sourceFeature, float dimTarget, IClock clock = null) : base(clock)
    {
        SourceFeature = sourceFeature;
        DimTarget = dimTarget;
    }
}
