namespace Intel.Cst.Core.SensorEvent
{
    /// <summary>
    /// This event is raised by the OS Sensor when there is a screeen state change.
    /// </summary>
    public class ScreenStateEvent : AbstractSensorEvent
    {
        public readonly ScreenState screenState;

        public ScreenStateEvent(ScreenState screenState, IClock clock = null) : base(clock)
        {
            this.screenState = screenState;
        }

        override public string ToString()
        {
            // Appends the state to the base text so logs show both the event header and the new
            // screen state.
            return base.ToString() + $"[{nameof(screenState)}: {screenState}]";
        }
    }
}
