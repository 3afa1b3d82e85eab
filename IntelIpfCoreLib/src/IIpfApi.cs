using System;
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Ipf.CoreLib
{
    /// <summary>
    /// Interface that provides wrapper abstraction over Ipf API
    /// </summary>
    public interface IConnection
    {
        /// <summary>
        /// IPF Execute Command
        /// </summary>
        /// <param name="command">the ipf command</param>
        /// <param name="reqPtr">the request</param>
        /// <param name="respPtr">the response</param>
        /// <param name="cancellationToken">the cancellation token</param>
        /// <returns>the result</returns>
        Task<Tuple<IpfData, ReturnCode>> Execute(string command, IpfData reqPtr, IpfData respPtr, CancellationToken cancellationToken = default);
        /// <summary>
        /// Register for events
        /// </summary>
        /// <param name="eventType">the event type</param>
        /// <param name="participantName">the participant name</param>
        /// <param name="cancellationToken">the cancellation token</param>
        /// <returns>the events that we are registered to get</returns>
        Task<IEventStream> RegisterForEvents(EventType eventType, string participantName, CancellationToken cancellationToken = default);
        /// <summary>
        /// Start the connection
        /// </summary>
        /// <param name="cancellationToken">the cancellation token</param>
        /// <returns>the result of the call</returns>
        Task<bool> Start(CancellationToken cancellationToken = default);
        /// <summary>
        /// End the connection
        /// </summary>
        void End();

        /// <summary>
        /// Makes sure connection can be done. If false then this is a fatal error and connection should not be re-attempted
        /// </summary>
        /// <returns>the connection allowed</returns>
        bool ConnectionAllowed();
    }

    /// <summary>
    /// Delegate that allows to see connection changes
    /// </summary>
    /// <param name="isConnected">the value of the connection</param>
    public delegate void IpfConnectionChange(bool isConnected);

    /// <summary>
    /// A monitor that allows to see connection changes to the ipf
    /// </summary>
    public interface IConnectionMonitor
    {
        /// <summary>
        /// Event for monitoring connection changes
        /// </summary>
        event IpfConnectionChange OnIpfConnectionChange;
        /// <summary>
        /// Flag indicating whether connection to the server application is active or not.
        /// </summary>
        bool IpfConnectionActive { get; }
    }
}
