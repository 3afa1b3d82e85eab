/*
 * Accepts a new pipe connection only if its first line, read within HELLO_TIMEOUT milliseconds,
 * deserializes to a HelperServiceHelloMessage; otherwise DoHandshake throws.
 */
using System.Threading;
using System.IO;
using System;
using System.Threading.Tasks;

namespace Intel.Cst.Ipc
{
    class WaitForHelloHandshake : IHandshakeStrategy
    {
        private const int HELLO_TIMEOUT = 1000;
        private readonly IMessageDeserializer deserializer;

        public WaitForHelloHandshake(IMessageDeserializer deserializer)
        {
            this.deserializer = deserializer;
        }
        public async Task DoHandshake(
            StreamReader reader,
            StreamWriter writer,
            CancellationToken stoppingToken
        )
        {
            var readLineTask = TaskUtilities.RunWithTimeout(
                reader.ReadLineAsync(),
                HELLO_TIMEOUT,
                    stoppingToken
            ).ConfigureAwait(false);

            string readLine = await readLineTask;
            // ReadLineAsync yields null at end of stream, so a client that disconnects before
            // writing anything is also reported with this TimeoutException.
            if (readLine == null)
            {
                throw new TimeoutException("Client didn't send a hello message! Closing connection.");
            }

            // A subclass of HelperServiceHelloMessage also passes; any other message type becomes
            // null and throws below, and deserializer errors propagate unchanged.
            var helloMessage = deserializer.Deserialize(readLine) as HelperServiceHelloMessage;

            if (helloMessage == null)
            {
                throw new Exception("Client sent non-handshake message first!");
            }
        }
    }
}
