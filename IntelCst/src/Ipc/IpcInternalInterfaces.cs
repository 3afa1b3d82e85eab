using System;
using Intel.Cst.Client;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Pipes;
using System.IO;
using Microsoft.Extensions.Hosting;

namespace Intel.Cst.Ipc
{

    /// <summary>
    /// Message Broker
    /// </summary>
    internal interface IMessageBroker
    {
        void HandleIncomingMessage(BaseMessage theMessage);
        void RegisterEventMessageHandler(IMessageHandler<EventMessage> handler);
        void RegisterRequestMessageHandler(IMessageHandler<UserClientRequestMessage> handler);
        void RegisterResponseMessageHandler(IMessageHandler<UserClientResponseMessage> handler);

        void RegisterFeatureSuccessMessageHandler(IMessageHandler<FeatureSuccessMessage> handler);
        void RegisterFeatureErrorMessageHandler(IMessageHandler<FeatureErrorMessage> handler);

        void RegisterHelperServiceMessageHandler(IMessageHandler<HelperServiceNotificationMessage> handler);
        void RegisterHelperServiceMessageHandler(IMessageHandler<HelperServiceCommandResponseMessage> handler);
        void RegisterHelperServiceMessageHandler(IMessageHandler<HelperServiceCommandMessage> handler);
    }


    /// <summary>
    /// Message Handler
    /// </summary>
    internal interface IMessageHandler<T>
    {
        Task HandleMessageAsync(T request);
    }


    /// <summary>
    /// Message Transport Callback
    /// </summary>
    internal interface IIpcCaller
    {
        /// <summary>
        /// ValueTask lets the call finish synchronously without allocating a Task.
        /// </summary>
        ValueTask<UserClientResponseMessage> RemoteCall(UserClientRequestMessage request, CancellationToken token);
    }


    /// <summary>
    /// Base Transport Interface
    /// </summary>
    internal interface IMessageTransport<T> : IHostedService
    {
        Task SendMessageAsync(BaseMessage theMessage);
        /// <summary>
        /// T is not used by the members shown; it separates transports by type in dependency
        /// injection.
        /// </summary>
        void CheckConnection();        
    }


    /// <summary>
    /// Message Transport Interface
    /// </summary>
    internal interface IClientMessageTransport<T> : IMessageTransport<T>
    {
        event IpcClientConnectionChange OnIpcConnectionChange;
        string GetServiceSdkVersion();
    }

    /// <summary>
    /// Message Transport Interface
    /// </summary>
    internal interface IServerMessageTransport<T> : IMessageTransport<T>
    {
        /// <summary>
        /// Overloads address one client, either by session id or by user name.
        /// </summary>
        Task SendMessageAsync(long sessionId, BaseMessage theMessage);
        Task SendMessageAsync(string username, BaseMessage theMessage);
        bool IsConnected(long sessionId);
        bool IsConnected(string username);
        /// <summary>
        /// Raised with the session id and user name when a client connects or drops.
        /// </summary>
        event IpcConnectionChange OnIpcConnectionChange;
    }


    /// <summary>
    /// Message Serializer Interface
    /// </summary>
    internal interface IMessageSerializer
    {
        string Serialize(BaseMessage theMessage);
    }


    /// <summary>
    /// Message Deserializer Interface
    /// </summary>
    internal interface IMessageDeserializer
    {
        BaseMessage Deserialize(string theMessage);
    }

    /// <summary>
    /// Callback Manager Interface
    /// </summary>
    internal interface ICallbackManager
    {
        void EnableCallback();
        void DisableCallback();
    }

    /// <summary>
    /// Pipe Client Server Handshake Strategy Pattern
    /// </summary>
    internal interface IHandshakeStrategy
    {
        /// <summary>
        /// The strategy works on the reader and writer of a pipe that is already open, and should
        /// stop on stoppingToken.
        /// </summary>
        Task DoHandshake(StreamReader reader, StreamWriter writer, CancellationToken stoppingToken);
    }

    /// <summary>
    /// Interface to check the sdk version compability between services and user clients.
    /// </summary>
    internal interface ISdkVersionChecker
    {
        /// <summary>
        /// Called with the version string the client reports, for example "0.8.21".
        /// </summary>
        bool SdkVersionCompatible(String clientSdkVersion);
    }
}
