using Intel.Cst.Core.Util;

namespace Intel.Cst.Core.SensorEvent;

/// <summary>
/// This event is raised by the OS when their sensors change privacy status.
/// 
/// This event will be sent by OS Proximity Sensor, OS Presence Sensor when that particuilar sensor is in active mode.
/// </summary>
public class OnlookerSensorChangeEvent : AbstractSensorEvent
{
    public readonly OnlookerSensorStatus SensorStatus;
    public readonly bool FaceIdCapable;
    public readonly bool FaceIdEnrolled;
    public readonly bool AttentionCapable;

    /// <summary>
    /// The capability flags default to false, so callers that pass only a status report no face or
    /// attention support.
    /// </summary>
    public OnlookerSensorChangeEvent(
        OnlookerSensorStatus newStatus,
        bool faceIdCapable = false,
        bool faceIdEnrolled = false,
        bool attentionCapable = false,
        IClock clock   = null) : base(clock)
    {
        // Each flag is stored as given; nothing here checks that enrolled implies capable.
        this.SensorStatus    = newStatus;
        this.FaceIdCapable   = faceIdCapable;
        this.FaceIdEnrolled  = faceIdEnrolled;
        this.AttentionCapable = attentionCapable;
    }
}
