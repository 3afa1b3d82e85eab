namespace Intel.Cst.Core.SensorEvent;

    /// <summary>
    /// This event is raised by the IPC sensor when there is a remote 
    /// connection change.
    /// </summary>
    public class RemoteConnectionChangeEvent : AbstractSensorEvent 
    {
        public readonly bool RemoteConnected;
        
        /// <summary>
        /// True means a remote connection is present; false means it has ended.
        /// </summary>
        public RemoteConnectionChangeEvent(bool connected, IClock clock = null)
            : base(clock)
        {
            RemoteConnected = connected;
        }
    }
