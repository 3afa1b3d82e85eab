namespace Intel.Cst.Core.SensorEvent
{
    /// <summary>
    /// This event is raised by the Sensor when there is a session state change.
    /// </summary>
    public class SessionStateChangeEvent : AbstractSensorEvent
    {
        public readonly SessionStateChangeReason sessionStateChangeReason;

        /// <summary>
        /// Only the reason for the change is carried; the clock sets the creation time.
        /// </summary>
        public SessionStateChangeEvent(SessionStateChangeReason sessionStateChangeReason, IClock clock = null) : base(clock)
        {
            this.sessionStateChangeReason = sessionStateChangeReason;
        }
    }
}
