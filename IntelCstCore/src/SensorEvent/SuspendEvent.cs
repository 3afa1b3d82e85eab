namespace Intel.Cst.Core.SensorEvent
{
    /// <summary>
    /// This event is raised by the OpSys indicating that the system is entering suspend state
    /// </summary>
    public class SuspendEvent : AbstractSensorEvent
    {
        /// <summary>
        /// Carries no data; only the type and the creation time matter.
        /// </summary>
        public SuspendEvent(IClock clock = null) : base(clock)
        {
        }
    }
}
