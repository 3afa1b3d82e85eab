using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Intel.Cst.Client;

namespace Intel.Cst.Ipc
{
    class SdkVersionHandshake : IHandshakeStrategy
    {
        /// <summary>
        /// Milliseconds the server waits for the client's first line, shorter than the client's
        /// 2000 ms reply wait.
        /// </summary>
        private const int HANDSHAKE_TIMEOUT = 1000;
        private readonly IMessageSerializer serializer;
        private readonly IMessageDeserializer deserializer;
        private readonly ISdkVersionChecker sdkVersionChecker;

        public SdkVersionHandshake(IMessageSerializer serializer, IMessageDeserializer deserializer, ISdkVersionChecker sdkVersionChecker)
        {
            this.serializer = serializer;
            this.deserializer = deserializer;
            this.sdkVersionChecker = sdkVersionChecker;
        }

        private async Task SendString(StreamWriter writer, string message)
        {
            await writer.WriteLineAsync(message).ConfigureAwait(false);
            await writer.FlushAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Any throw here makes the caller drop this connection; on a refusal the client is still
        /// sent an explicit reply first.
        /// </summary>
        public async Task DoHandshake(StreamReader reader, StreamWriter writer, CancellationToken stoppingToken)
        {
            // Wait for client to send handshake request. Give up after some time
            // if the pipe becomes stale due to no client having a hold on it.
            string handshakeRequest = await TaskUtilities.RunWithTimeout(reader.ReadLineAsync(), HANDSHAKE_TIMEOUT, stoppingToken)
              .ConfigureAwait(false);

            // A null line means the client closed before sending anything.
            if (handshakeRequest == null)
            {
                throw new TimeoutException("Client didn't send a message! Closing connection.");
            }

            // Attempt to parse it. Exception is thrown if cannot be parsed, which will
            // end the transport
            BaseMessage incomingMessage = deserializer.Deserialize(handshakeRequest);

            // Check the SDK handshake version of the message. If incompatible, notify the client they are, and disconnect them.
            if (incomingMessage is SdkHandshakeRequestMessage handshakeMessage)
            {
                // Check the version string to make sure the SDK is compatible with this version of the SDK. If not compatible, simply disconnect.
                if (sdkVersionChecker.SdkVersionCompatible(handshakeMessage.SdkVersion))
                {
                    SdkHandshakeResponseMessage compatibleMessage = new SdkHandshakeResponseMessage(SdkVersion.Version, true);
                    await this.SendString(writer, serializer.Serialize(compatibleMessage)).ConfigureAwait(false);
                }
                else
                {
                    // Sends the refusal before throwing so the client learns of the mismatch
                    // rather than seeing a bare disconnect.
                    await this.SendString(writer, serializer.Serialize(new SdkHandshakeResponseMessage(SdkVersion.Version, false))).ConfigureAwait(false);
                    throw new Exception("Incompatible client version " + handshakeMessage.SdkVersion + "!");
                }
            }
            else
            {
                // A non-handshake first message is answered with a refusal as well.
                await this.SendString(writer, serializer.Serialize(new SdkHandshakeResponseMessage(SdkVersion.Version, false))).ConfigureAwait(false);
                throw new Exception("Client sent non-handshake message first!");
            }
        }
    }
}
