using Intel.Cst.Core.Util;

namespace Intel.Cst.Core.SensorEvent;

    /// <summary>
    /// This event is raised when a sensor reports a change in user presence
    /// </summary>
    public class SensorUserPresenceEvent : AbstractSensorEvent
    {
        public readonly HumanPresence PresenceLevel;
        
        /// <summary>
        /// Holds a single presence level taken from one sensor report.
        /// </summary>
        public SensorUserPresenceEvent(HumanPresence presenceLevel, IClock clock = null)
            : base(clock)
        {
            PresenceLevel = presenceLevel;
        }
    }
