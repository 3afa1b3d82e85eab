using Intel.Cst.Core.SensorEvent;

namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// Presence level reported by the sensor together with whether the primary face was recognized.
    /// </summary>
    public readonly record struct HumanPresence(HumanPresenceEvent.PresenceLevel presence, bool faceRecognized);
}
