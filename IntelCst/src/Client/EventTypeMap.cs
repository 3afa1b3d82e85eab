using System.Collections.Generic;
using Intel.Cst.Ipc;

namespace Intel.Cst.Client
{
    /// <summary>
    /// static lookup for converting an event type to a feature subscription name
    /// </summary>
    public static class EventTypeMap
    {
        /// <summary>
        /// static lookup table
        /// </summary>
        public static readonly Dictionary<EventType, string> EventSubscriptionNames = new Dictionary<EventType, string>
        {
            { EventType.EVENT_EXTERNAL_MONITOR, "ExternalMonitor" },
            { EventType.EVENT_WAL, "WalkAwayLock" },
            { EventType.EVENT_WOA, "WakeOnApproach"},
            { EventType.PROXIMITY, "ProximityDistance"},
            { EventType.EVENT_ONLOOKER_DETECTED, "OnlookerDetected" },
            { EventType.EVENT_ADAPTIVE_DIMMING, "AdaptiveDimming" },
            { EventType.EVENT_CST_CAPABILITY_CHANGED, "FeatureCapability" },
            { EventType.EVENT_CST_EXTENDED_CAPABILITY_CHANGED, "FeatureExtendedCapability" },
            { EventType.EVENT_BIOMETRIC_SENSOR_STATUS_CHANGED, "BiometricSensorStatusChanged" },
            { EventType.EVENT_HUMAN_PRESENCE_CHANGED, "HumanPresenceChanged" }
        };
    }
}
