using Microsoft.Extensions.Hosting;
using Intel.Cst.Client;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.AccessControl;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Ipc
{
    /// <summary>
    /// Client side of the helper pipe: reconnects in a loop, reads newline-delimited messages and
    /// serializes writes.
    /// </summary>
    class NamedPipeHelperServiceMessageTransport : BackgroundService, IMessageTransport<NamedPipeHelperServiceMessageTransport>
    {
        // these fields are set in the constructor
        private readonly IMessageBroker messageBroker;
        private readonly IMessageDeserializer deserializer;
        private readonly IMessageSerializer serializer;

        // this will hold the current client which may change over time
        // as we recurrently ask for incoming connections
        private NamedPipeClientStream pipeClient;
        private readonly ILogger<NamedPipeHelperServiceMessageTransport> logger;
        private readonly INamedPipeClientFactory pipeClientFactory;
        private readonly SemaphoreSlim pipeWriteLock;
        private readonly INamedPipeHelper namedPipeHelper;

        public NamedPipeHelperServiceMessageTransport(
            ILogger<NamedPipeHelperServiceMessageTransport> logger,
            IMessageBroker messageBroker,
            IMessageSerializer serializer,
            IMessageDeserializer deserializer,
            INamedPipeClientFactory pipeFactory,
            INamedPipeHelper namedPipeHelper
        )
        {
            this.logger = logger;
            this.messageBroker = messageBroker;
            this.serializer = serializer;
            this.deserializer = deserializer;
            // One permit, so only one writer, or a reconnect, uses the pipe at a time.
            pipeWriteLock = new SemaphoreSlim(1, 1);

            pipeClientFactory = pipeFactory;
            pipeClient = pipeClientFactory.GetNamedPipeClient("IntelCstHelperServicePipe");
            this.namedPipeHelper = namedPipeHelper;
        }

        private async Task ReconnectPipeClient()
        {
            // Holding the write lock keeps SendMessageAsync from writing to a stream while it is
            // being swapped.
            await pipeWriteLock.WaitAsync().ConfigureAwait(false);
            try
            {
                pipeClient.Dispose();
                pipeClient.Close();

                pipeClient = pipeClientFactory.GetNamedPipeClient("IntelCstHelperServicePipe");
            }
            finally
            {
                pipeWriteLock.Release();
            }
        }
        /// <summary>
        /// One message is one line, so serialized text must not contain newlines or the reader
        /// splits it.
        /// </summary>
        public async Task SendMessageAsync(BaseMessage theMessage)
        {
            // Checked without the lock, so the pipe can still drop, or be swapped, before the
            // write begins.
            if (!pipeClient.IsConnected) { throw new NoConnectionException(); }

            string serializedMessage = serializer.Serialize(theMessage);

            logger.LogTrace("Sending message: " + serializedMessage);

            // we don't want other threads to write while we're writing
            await pipeWriteLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // this is a fast operation, so we don't block pipeWriteLock for very long
                using (var pipeWriter = new StreamWriter(pipeClient, Encoding.Default, 1024, leaveOpen: true))
                {
                    // this is slow, as we have to send bytes over the socket
                    await pipeWriter.WriteLineAsync(serializedMessage).ConfigureAwait(false);
                    await pipeWriter.FlushAsync().ConfigureAwait(false);
                }
            }
            finally
            {
                pipeWriteLock.Release();
            }
        }

        // this is the entry point (should only be used by the Host)
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await ReaderThread(stoppingToken).ConfigureAwait(false);
        }

        // this function establishes connection via named pipes
        // and reads data from the client
        private async Task ReaderThread(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // A fresh client is made before each connect because a disposed stream cannot
                    // be reused.
                    if (!pipeClient.IsConnected)
                    {
                        logger.LogTrace("Waiting for connection...");

                        await ReconnectPipeClient();
                        await pipeClient.ConnectAsync(stoppingToken).ConfigureAwait(false);

                        logger.LogTrace("Connected to server!");

                        // Sent before reading starts; a failed hello is only logged and the read
                        // loop still runs.
                        await SendHelloMessage();
                    }

                    // we're connected when we get here
                    using (var pipeReader = new StreamReader(pipeClient, Encoding.Default, true, 1024, leaveOpen: true))
                    {
                        while (pipeClient.IsConnected)
                        {
                            // readline is blocking, but we use this instead of all the asyncwaitforpipedrain
                            string readLine = await pipeReader.ReadLineAsync().ConfigureAwait(false);
                            // ReadLineAsync returns null at end of stream, which is how a closed
                            // server end shows up.
                            if (readLine == null) // indicates disconnect
                            {
                                break;
                            }

                            try
                            {
                                BaseMessage theMessage = deserializer.Deserialize(readLine);
                                if (theMessage != null)
                                {
                                    // We don't want to run this in a loop, becasue it will block pipe reader
                                    // If we need async behavior, we should queue this message up and continue to receive
                                    // the next message on this thread
                                    messageBroker.HandleIncomingMessage(theMessage);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A bad line is logged and skipped, and the connection stays open.
                                logger.LogError($"Error {ex} parsing line: {readLine}");
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // process got cancelled
                    // reset the reader thread
                    // this is either because we are shutting down, or because we are
                    // reloading the config.
                    continue;
                }
                catch (Exception ex)
                {
                    logger.LogError($"Got IPC exception {ex}!");
                    continue;
                }
                finally
                {
                    // Runs after every pass, so the next pass sees a disconnected client and
                    // reconnects.
                    pipeClient.Close();
                    pipeClient.Dispose();
                }
            }
        }

        private async Task SendHelloMessage()
        {
            // Before listening for messages, prime the connection with a hello message
            // this is because GAS only offficially connects when it receives a valid message
            try
            {
                // RequestID is set explicitly, since the parameterless base constructor leaves it
                // null.
                var msg = new HelperServiceHelloMessage() { RequestID = 0 };
                await SendMessageAsync(msg).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogError($"Error communicating with WELNOBEX helper service when sending hello message: {ex}");
            }
        }

        public void CheckConnection()
        {
            if (!pipeClient.IsConnected)
            {
                // If the helper pipe exists but this one is not connected, the limit of one
                // connection is reported as the cause.
                throw new NoConnectionException(namedPipeHelper.LocalNamedPipeExists("IntelCstHelperServicePipe") ? "Max users limit exceeded, Please try again later." : "Service is not running.");
            }
        }
    }
}
