/*
 * Carries one snapshot of the biometric presence sensor: which sensor, its optional status, its
 * attention and face ID capability, face ID enrollment, and the source that reported it. Every
 * value is a readonly field set once in the constructor.
 */
using Intel.Cst.Core.Util;

namespace Intel.Cst.Core.SensorEvent;

/// <summary>
/// This event is raised when the biometric presence sensor or its capabilities change.
/// </summary>
public class BiometricPresenceSensorChangeEvent : AbstractSensorEvent
{
    public readonly BiometricPresenceSensor sensor;
    /// <summary>
    /// Null when the event carries no status.
    /// </summary>
    public readonly BiometricPresenceSensorStatus? sensorStatus;
    public readonly bool AttentionCapable;
    public readonly bool FaceIdCapable;
    public readonly bool FaceIdEnrolled;
    public readonly SensorSource Source;

    public BiometricPresenceSensorChangeEvent(
        BiometricPresenceSensor sensor,
        BiometricPresenceSensorStatus? sensorStatus,
        bool attentionCapable,
        bool faceIdCapable,
        bool faceIdEnrolled,
        SensorSource source,
        IClock clock = null) : base(clock)
    {
        this.sensor = sensor;
        this.sensorStatus = sensorStatus;
        AttentionCapable = attentionCapable;
        FaceIdCapable = faceIdCapable;
        FaceIdEnrolled = faceIdEnrolled;
        Source = source;
    }
}
