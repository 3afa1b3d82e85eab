using System;
using System.Collections.Concurrent;
using Intel.Cst.Client;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Pipes;
using System.Security.Cryptography;
using Microsoft.Extensions.Hosting;

namespace Intel.Cst.Ipc
{
    #region INamedPipeClientFactory / INamedPipeServerStreamFactory
    //------------------------------------------------------------------
    /// <summary>
    /// Factory pattern abstraction for NamedPipeStream
    /// </summary>
    internal interface INamedPipeClientFactory
    {
        /// <summary>
        /// Defaults to the user client pipe; helper service callers must pass its name.
        /// </summary>
        NamedPipeClientStream GetNamedPipeClient(string pipeName = MessageTransportConstants.USER_CLIENT_PIPE_NAME);
    }

    /// <summary>
    /// Factory pattern abstraction for NamedPipeStream
    /// </summary>
    internal interface INamedPipeServerStreamFactory
    {
        /// <summary>
        /// Defaults give a single-instance, non-admin pipe for user clients.
        /// </summary>
        NamedPipeServerStream GetNamedPipeServer(string pipeName = MessageTransportConstants.USER_CLIENT_PIPE_NAME, int maxConnections = 1, bool adminOnly = false);
    }

    #endregion


    #region INamedPipeServer / IPipeServerFactory
    //------------------------------------------------------------------
    /// <summary>
    /// Named Pipe Communication Interface
    /// </summary>
    internal interface INamedPipeServer : IDisposable
    {
        Task SendMessageAsync(string serializedMessage);
        Task RunAsync(CancellationToken token);
        bool IsConnected();
        long SessionId { get; }
        string Username { get; }
    }

    /// <summary>
    /// Abstract factory interface to facilitate unit testing PipeServer. 
    /// Call the CreatePipeServer method to generate a pipe server that uses different handshake strategies depending on transportType.
    /// </summary>
    internal interface IPipeServerFactory
    {
        /// <summary>
        /// transportType selects the handshake behaviour; the callbacks connect the server to
        /// connection tracking and message routing.
        /// </summary>
        INamedPipeServer CreatePipeServer(
            long sessionId,
            NamedPipeServerStream pipeServer,
            Action<CancellationToken> connectionReceivedCallback,
            Action<long, CancellationToken> connectionTerminatedCallback,
            Action<BaseMessage> messageReceivedCallback,
            Action<INamedPipeServer> handshakeSuccessfulCallback,
            IHandshakeStrategy handshakeStrategy,
            String transportType);
    }

    #endregion


    #region  IIpcEventReceiver/INamedPipeHelper
    //------------------------------------------------------------------
    /// <summary>
    ///  Abstraction interface for facilitating UserCLientNamedPipeReceiver unit tests.
    /// </summary>
    internal interface IIpcEventReceiver : IMessageHandler<EventMessage>
    {
        /// <summary>
        /// context is handed back to the callback, so one callback can serve several registrations.
        /// </summary>
        void RegisterEventCallback(EventType eventType, UInt64 context, Action<EventType, FeatureType, UInt64, string> callback);
    }

    /// <summary>
    /// Helper for generating unit test mocks.
    /// </summary>
    internal interface INamedPipeHelper
    {
        /// <summary>
        /// Lets callers check for an existing local pipe before connecting.
        /// </summary>
        bool LocalNamedPipeExists(string pipeName);
    }
    #endregion



    #region IServerMessageProxy/IServerMessageTransport
    //------------------------------------------------------------------
    /// <summary>
    /// Message Proxy Interface
    /// </summary>
    internal interface IServerMessageProxy
    {
        /// <summary>
        /// Generic messages go to one user by name or to all clients by broadcast.
        /// </summary>
        Task SendMessageAsync(string username, UserClientGenericMessage theMessage);
        Task SendMessageAsync(UserClientRequestResponseMessage theMessage);
        Task SendMessageAsync(DebugMessage theMessage);
        Task SendMessageAsync(HelperServiceCommandMessage theMessage);
        Task BroadcastMessageAsync(UserClientGenericMessage theMessage);
    }


    /// <summary>
    /// IMPL Message Proxy
    /// </summary>
    internal interface IMessageProxy
    {
        Task SendMessageAsync(BaseMessage theMessage);
        void CheckConnection();
    }
    #endregion


    /// <summary>
    /// Interface to facilitate scheduling a task without touching the RunAsync thread context, using IAsyncResult
    /// </summary>
    internal interface IDelayHelper
    {
        /// <summary>
        /// Kept behind an interface so delays can be replaced in tests.
        /// </summary>
        Task Delay(int milliseconds, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Interface to get Registry Values
    /// </summary> 
    internal interface IIpcRegistry
    {
        string GetRegistryValue(string key);
    }


    /// <summary>
    /// Interface to send features related diagnostic events over IPC
    /// </summary>
    [EventMessageSource]
    public interface WelnoBexIpcServer
    {
        /// <summary>
        /// payload is optional; event data such as a presence packet's JSON travels as this string.
        /// </summary>
        Task SendEventNotification(string targetUsername, EventType eventType, FeatureType featureType, string payload = null);
        Task ReportFeatureSuccess(string targetUsername, FeatureType featureType, ResponseType responseType);
        Task ReportFeatureError(string targetUsername, FeatureType featureType, Error state);
        Task ReportTimerStart(string source, String timerName, Int32 duration);
        Task ReportTimerStop(string source, String timerName, Boolean interrupted);
    }


    /// <summary>
    /// Interface to send execute API from cst client sdk to cst client service
    /// </summary>
    public interface WelnoBexIpcClient
    {
        Task<string> ExecuteCommand(string commandString, object inputData);
    }


    public interface IExecuteCommandHandler
    {
        Task<object> ExecuteCommand(string requestorUsername, string commandString, object inputData);
        /// <summary>
        /// The handler receives the requesting user's name and the input data and returns the
        /// command result.
        /// </summary>
        void RegisterHandler(string commandString, Func<string, object, Task<object>> functionPtr);
    }
}
