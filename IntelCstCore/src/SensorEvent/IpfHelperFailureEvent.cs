namespace Intel.Cst.Core.SensorEvent;

/// <summary>
/// This event is raised when the IPF helper enters or leaves its failure state.
/// </summary>
public class IpfHelperFailureEvent : AbstractSensorEvent
{
    public readonly bool ipfHelperInFailState;

    public IpfHelperFailureEvent(bool ipfHelperInFailState, IClock clock = null) : base(clock)
    {
        this.ipfHelperInFailState = ipfHelperInFailState;
    }
}
