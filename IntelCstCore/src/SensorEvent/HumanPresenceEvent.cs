using System.Collections.Generic;
using System.Linq;

namespace Intel.Cst.Core.SensorEvent;

/// <summary>
/// This event is raised when the presence reported by HID or by the internal sensor changes.
/// It carries the level of each sensor and whether the primary face was recognized.
/// </summary>
public class HumanPresenceEvent : AbstractSensorEvent
{
    /// <summary>
    /// Invalid must stay 0. Levels are ordered so that a higher value means more presence:
    /// combining takes the maximum.
    /// </summary>
    public enum PresenceLevel
    {
        Invalid = 0,
        Unknown,
        NotPresent,
        Disengaged,
        Present,
        SecondaryPresent
    }

    public enum Sensor
    {
        HID,
        InternalSensor
    }

    /// <summary>
    /// A copy of the levels given, so later changes to the caller's dictionary don't alter this
    /// event.
    /// </summary>
    public readonly IReadOnlyDictionary<Sensor, PresenceLevel> snapshot;

    public readonly bool PrimaryFaceRecognized;

    public HumanPresenceEvent(IDictionary<Sensor, PresenceLevel> snapshot, bool primaryFaceRecognized, IClock clock = null)
        : base(clock)
    {
        this.snapshot = new Dictionary<Sensor, PresenceLevel>(snapshot);
        PrimaryFaceRecognized = primaryFaceRecognized;
    }

    /// <summary>
    /// Lets a caller pass a target-typed new() for an empty snapshot.
    /// </summary>
    public HumanPresenceEvent(Dictionary<Sensor, PresenceLevel> snapshot, bool primaryFaceRecognized, IClock clock = null)
        : this((IDictionary<Sensor, PresenceLevel>)snapshot, primaryFaceRecognized, clock)
    {
    }

    /// <summary>
    /// The highest level of all sensors; Invalid when no sensor has reported.
    /// </summary>
    public PresenceLevel CombinedPresence => snapshot.Values.DefaultIfEmpty(PresenceLevel.Invalid).Max();

    /// <summary>
    /// The internal sensor's level; Invalid when the snapshot has none.
    /// </summary>
    public PresenceLevel SensorPresence => snapshot.GetValueOrDefault(Sensor.InternalSensor, PresenceLevel.Invalid);

    /// <summary>
    /// The HID level; Invalid when the snapshot has none.
    /// </summary>
    public PresenceLevel HidPresence => snapshot.GetValueOrDefault(Sensor.HID, PresenceLevel.Invalid);

    public override string ToString()
    {
        return $"HumanPresenceEvent: HID({HidPresence}), InternalSensor({SensorPresence}), Combined({CombinedPresence}), PrimaryFaceRecognized({PrimaryFaceRecognized})";
    }
}
