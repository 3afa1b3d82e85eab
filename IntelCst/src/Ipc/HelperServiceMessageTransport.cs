/*
 * Configures the server end of the helper pipe, which accepts one connection at a time.
 */
using Microsoft.Extensions.Logging;
using System.IO.Pipes;
using System.Security.Principal;

namespace Intel.Cst.Ipc
{
    class HelperServiceMessageTransport : NamedPipeServerMessageTransport<NamedPipeHelperServiceMessageTransport>
    {
        internal override int MaxPipeConnections => 1;
        internal override int MaxRetries => 4;
        internal override int RetryDelayInMilliseconds => 300;
        /// <summary>
        /// Must equal the pipe name the helper client transport connects to, or the two ends never
        /// meet.
        /// </summary>
        internal override string IpcPipeName => "IntelCstHelperServicePipe";


        /// <summary>
        /// Uses NoOpHandshake rather than WaitForHelloHandshake; the helper client sends a hello
        /// message after connecting either way.
        /// </summary>
        public HelperServiceMessageTransport(
            ILogger<NamedPipeServerMessageTransport<NamedPipeHelperServiceMessageTransport>> logger,
            IMessageBroker messageBroker,
            IMessageSerializer serializer,
            INamedPipeServerStreamFactory pipeFactory,
            IPipeServerFactory pipeServerFactory
        ) : base(logger, messageBroker, serializer, pipeFactory, pipeServerFactory, new NoOpHandshake(), 300000)
        {
        }
    }
}
