/*
 * Configures the server pipe that user clients connect to: up to 16 simultaneous connections, one
 * retry with a 300 millisecond delay, a five-minute failsafe delay by default, and an SDK version
 * handshake on every new connection.
 */
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Ipc
{
    /// <summary>
    /// Transport used to talk to all user level clients.
    /// </summary>
    class ClientAppMessageTransport : NamedPipeServerMessageTransport<NamedPipeAppMessageTransport>
    {
        /// <summary>
        /// The same serializer and deserializer go to SdkVersionHandshake, which reads the client's
        /// request line and replies before normal traffic starts.
        /// </summary>
        public ClientAppMessageTransport(ILogger<NamedPipeServerMessageTransport<NamedPipeAppMessageTransport>> logger,
            IMessageBroker messageBroker, IMessageSerializer serializer, IMessageDeserializer deserializer, INamedPipeServerStreamFactory pipeFactory,
            ISdkVersionChecker versionChecker, IPipeServerFactory pipeServerFactory, int failsafeDelay = 300000 /*5 minutes*/)
            : base(logger, messageBroker, serializer, pipeFactory, pipeServerFactory,
            new SdkVersionHandshake(serializer, deserializer, versionChecker), failsafeDelay)
        {
        }

        internal override int MaxPipeConnections => 16;

        internal override int MaxRetries => 1;

        internal override int RetryDelayInMilliseconds => 300;

        internal override string IpcPipeName => "IntelCstServicePipe";
    }
}
