namespace Intel.Cst.Core.SensorEvent;

/// <summary>
/// This event is raised when the service is enabled or disabled.
/// </summary>
public class EnableDisableChangeEvent : AbstractSensorEvent
{
    public readonly bool CstEnabled;

    public EnableDisableChangeEvent(bool cstEnabled, IClock clock = null) : base(clock)
    {
        CstEnabled = cstEnabled;
    }
}
