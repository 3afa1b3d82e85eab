namespace Intel.Cst.Core.SensorEvent;

    /// <summary>
    /// This event is raised when the session becomes active or
    /// inactive.
    /// </summary>
    public class SessionActiveEvent : AbstractSensorEvent 
    {
        public readonly bool SessionActive;

        /// <summary>
        /// True means the session became active; false means inactive.
        /// </summary>
        public SessionActiveEvent(bool active, IClock clock = null) : base(clock)
        {
            SessionActive = active;
        }
    }
