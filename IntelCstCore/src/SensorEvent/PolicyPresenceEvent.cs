namespace Intel.Cst.Core.SensorEvent;

/// <summary>
/// This event is raised by policy after analysing all presence inputs (provided by both OS sensor and Proximiry engine) .It
/// is used to arrive at overall presence value.This event will be forwarded to policy engine
/// </summary>
internal class PolicyPresenceEvent : AbstractSensorEvent
{
    public readonly HumanPresenceEvent.PresenceLevel newPolicyPresenceLevel;

    /// <summary>
    /// This carries the combined presence level decided by policy, not a raw sensor reading.
    /// </summary>
    public PolicyPresenceEvent(HumanPresenceEvent.PresenceLevel newPolicyPresenceLevel, IClock clock = null)
        : base(clock)
    {
        // The level is stored as given; nothing here checks that it is a defined enum value.
        this.newPolicyPresenceLevel = newPolicyPresenceLevel;
    }
}
