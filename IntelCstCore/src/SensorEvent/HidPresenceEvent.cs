namespace Intel.Cst.Core.SensorEvent;

/// <summary>
/// This event is raised when the presence reported by HID input changes.
/// </summary>
public class HidPresenceEvent : AbstractSensorEvent
{
    public readonly HumanPresenceEvent.PresenceLevel PresenceLevel;

    public HidPresenceEvent(HumanPresenceEvent.PresenceLevel presenceLevel, IClock clock = null) : base(clock)
    {
        PresenceLevel = presenceLevel;
    }
}
