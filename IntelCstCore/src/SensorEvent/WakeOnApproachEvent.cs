namespace Intel.Cst.Core.SensorEvent
{
    /// <summary>
    /// This event is raised when WoA driver generates an Arrival notification
    /// </summary>
    public class WakeOnApproachEvent : AbstractSensorEvent
    {
        /// <summary>
        /// Carries no data; the arrival itself is the message.
        /// </summary>
        public WakeOnApproachEvent(IClock clock = null) : base(clock)
        {
        }
    }
}
