namespace Intel.Cst.Core.SensorEvent;

    /// <summary>
    /// This event is raised when the session is locked or
    /// unlocked.
    /// </summary>
    public class SessionLockEvent : AbstractSensorEvent
    {
        public readonly bool SessionLocked;

        /// <summary>
        /// True means locked; false means unlocked.
        /// </summary>
        public SessionLockEvent(bool locked, IClock clock = null) : base(clock)
        {
            SessionLocked = locked;
        }
    }
