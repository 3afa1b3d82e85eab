namespace Intel.Cst.Core.SensorEvent
{
    /// <summary>
    /// This event is raised by correlation engine 
    /// </summary>
    public class SensorCorrelationEvent : AbstractSensorEvent
    {
        public readonly bool CorrelationIsPositive;

        /// <summary>
        /// True marks a positive correlation result; false marks a negative one.
        /// </summary>
        public SensorCorrelationEvent(bool correlationIsPositive, IClock clock = null) : base(clock)
        {
            CorrelationIsPositive = correlationIsPositive;
        }
    }
}
