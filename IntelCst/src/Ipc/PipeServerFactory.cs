/*
 * Builds NamedPipeServer sessions, giving each its own typed logger while sharing one serializer
 * and one deserializer across all of them.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System;
using System.Threading;
using System.Security.AccessControl;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Ipc
{
    class PipeServerFactory : IPipeServerFactory
    {
        private readonly ILoggerFactory loggerFactory;
        private readonly IMessageSerializer serializer;
        private readonly IMessageDeserializer deserializer;

        public PipeServerFactory(ILoggerFactory loggerFactory, IMessageSerializer serializer, IMessageDeserializer deserializer)
        {
            this.loggerFactory = loggerFactory;
            this.serializer = serializer;
            this.deserializer = deserializer;
        }
        /// <summary>
        /// The handshake callback takes an INamedPipeServer, and Action's contravariant type
        /// parameter lets it stand where NamedPipeServer expects an Action&lt;NamedPipeServer&gt;.
        /// </summary>
        public INamedPipeServer CreatePipeServer(long sessionId, NamedPipeServerStream pipeServer, Action<CancellationToken> connectionReceivedCallback, Action<long, CancellationToken> connectionTerminatedCallback, Action<BaseMessage> messageReceivedCallback, Action<INamedPipeServer> handshakeSuccessfulCallback, IHandshakeStrategy handshakeStrategy, string transportType)
        {
            return new NamedPipeServer(sessionId, pipeServer, connectionReceivedCallback, connectionTerminatedCallback, messageReceivedCallback, handshakeSuccessfulCallback, serializer, deserializer, handshakeStrategy, loggerFactory.CreateLogger<NamedPipeServer>(), transportType);
        }
    }
}
