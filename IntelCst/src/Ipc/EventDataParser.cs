using System;
using System.Globalization;
using Intel.Cst.Client;

namespace Intel.Cst.Ipc
{
    /// <summary>
    /// Turns an event's string payload into the object handed to IFeatureCallback.OnEvent.
    /// </summary>
    static class EventDataParser
    {
        /// <summary>
        /// Presence events become a HumanPresenceStatusPacket, on/off events a bool and proximity a
        /// float; any other payload is passed on as the string it is (null when there is none).
        /// </summary>
        public static object GetEventData(EventType eventType, string payload)
        {
            switch (eventType)
            {
                case EventType.EVENT_HUMAN_PRESENCE_CHANGED:
                    return HumanPresenceStatusParser.ParseHumanPresencePacket(payload);
                case EventType.EVENT_EXTERNAL_MONITOR:
                case EventType.EVENT_ONLOOKER_DETECTED:
                case EventType.EVENT_ADAPTIVE_DIMMING:
                    return bool.Parse(payload);
                case EventType.PROXIMITY:
                    return float.Parse(payload, CultureInfo.InvariantCulture);
                default:
                    return payload;
            }
        }
    }
}
