/*
 * Runs a background pipe client that connects to the local service pipe, exchanges an SDK version
 * handshake, then reads newline-delimited JSON messages and hands each one to the message broker.
 * ExecuteAsync drives ReaderThread, which wraps ReaderLoop. ReaderLoop calls ConnectToServer
 * whenever the pipe is down, and ConnectToServer replaces the client through ReconnectPipeClient
 * and then runs DoHandshake. SendMessageAsync writes from callers' threads on the same pipe
 * client, so writes, handshakes and client swaps all take pipeWriteLock. handshakeStatus,
 * serviceSdkVersion and backgroundTaskTerminated record state that CheckConnection turns into
 * specific errors.
 */
using Intel.Cst.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Ipc
{
    /// <summary>
    /// Named pipe transport specifically for talking to WELNOBEX. This is a client, not
    /// a server pipe, so the process that creates WELNOBEX acts as the pipe server. The rest
    /// of the pipe logic is similar to the normal named pipe (before handshake, etc.)
    /// </summary>
    class NamedPipeAppMessageTransport : BackgroundService, IClientMessageTransport<NamedPipeAppMessageTransport>
    {
        /// <summary>
        /// Passed to TaskUtilities.RunWithTimeout as the wait for the service's handshake reply.
        /// </summary>
        private const int HANDSHAKE_TIMEOUT = 2000;
        /// <summary>
        /// Total connection attempts in ConnectToServer, counting the first one; the last failure
        /// is rethrown.
        /// </summary>
        private const int HANDSHAKE_RETRY_COUNT = 10;
        /// <summary>
        /// Passed to delayHelper.Delay between failed attempts.
        /// </summary>
        private const int HANDSHAKE_RETRY_DELAY = 1000;

        private readonly IMessageBroker messageBroker;
        private readonly IMessageDeserializer deserializer;
        private readonly IMessageSerializer serializer;
        private readonly ILogger<NamedPipeAppMessageTransport> logger;
        private readonly INamedPipeClientFactory pipeClientFactory;
        /// <summary>
        /// Single-slot lock, so SendMessageAsync never writes while ConnectToServer or
        /// ReconnectPipeClient is swapping or handshaking the stream, and concurrent senders never
        /// interleave lines.
        /// </summary>
        private readonly SemaphoreSlim pipeWriteLock;
        private readonly INamedPipeHelper namedPipeHelper;
        private readonly IDelayHelper delayHelper;

        /// <summary>
        /// Set by ReaderLoop after a successful handshake and cleared on disconnect;
        /// SendMessageAsync and CheckConnection both require it.
        /// </summary>
        private bool handshakeStatus;
        /// <summary>
        /// Version from the last handshake reply. It is cleared on every reconnect, but kept after
        /// a rejection so CheckConnection can name it.
        /// </summary>
        private string serviceSdkVersion;
        private NamedPipeClientStream pipeClient;
        /// <summary>
        /// Set when ReaderThread exits for any reason; after that, CheckConnection stops reporting
        /// a missing service or user limit and explains the final state instead.
        /// </summary>
        private bool backgroundTaskTerminated;

        /// <summary>
        /// Raised only when handshakeStatus actually changes value.
        /// </summary>
        public event IpcClientConnectionChange OnIpcConnectionChange;

        public NamedPipeAppMessageTransport(ILogger<NamedPipeAppMessageTransport> logger,
          IMessageBroker messageBroker, IMessageSerializer serializer, IMessageDeserializer deserializer, INamedPipeClientFactory pipeFactory,
          INamedPipeHelper namedPipeHelper, IDelayHelper delayHelper)
        {
            this.logger = logger;
            this.messageBroker = messageBroker;
            this.serializer = serializer;
            this.deserializer = deserializer;
            this.pipeWriteLock = new SemaphoreSlim(1, 1);
            this.pipeClientFactory = pipeFactory;
            this.pipeClient = pipeClientFactory.GetNamedPipeClient();
            this.namedPipeHelper = namedPipeHelper;
            this.delayHelper = delayHelper;
        }

        /// <summary>
        /// Resets the recorded version and handshake flag, then disposes the client and creates a
        /// new one under the write lock, so no stale state or stream survives into the next
        /// attempt.
        /// </summary>
        private async Task ReconnectPipeClient()
        {
            await pipeWriteLock.WaitAsync().ConfigureAwait(false);
            try
            {
                serviceSdkVersion = null;
                ClearHandshakeStatus();
                pipeClient.Dispose();
                pipeClient = pipeClientFactory.GetNamedPipeClient();
            }
            finally
            {
                pipeWriteLock.Release();
            }
        }

        /// <summary>
        /// Treats any exception from the property as disconnected, so callers can test a disposed
        /// or never-connected client without guarding.
        /// </summary>
        private bool IsConnected()
        {
            try
            {
                return pipeClient.IsConnected;
            }
            catch (Exception)
            {
                // No connection, pipe doesn't exist
                return false;
            }
        }

        /// <summary>
        /// Set and Clear raise OnIpcConnectionChange only on a real transition, so repeated calls
        /// from ReaderLoop's finally block or CheckHandshakeResponse do not produce duplicate
        /// notifications.
        /// </summary>
        private void SetHandshakeStatus()
        {
            if (!handshakeStatus)
            {
                handshakeStatus = true;
                OnIpcConnectionChange?.Invoke(true);
            }
        }

        private void ClearHandshakeStatus()
        {
            if (handshakeStatus)
            { 
                handshakeStatus = false;
                OnIpcConnectionChange?.Invoke(false);
            }
        }

        /// <summary>
        /// Client side of the handshake. It sends one line carrying this client's
        /// SdkVersion.Version and flushes it so the line reaches the server before reading. It then
        /// waits for one reply line and validates it. Called under pipeWriteLock from
        /// ConnectToServer.
        /// </summary>
        private async Task DoHandshake(StreamReader pipeReader, StreamWriter pipeWriter, CancellationToken stoppingToken)
        {
            string request = serializer.Serialize(new SdkHandshakeRequestMessage(SdkVersion.Version));
            await pipeWriter.WriteLineAsync(request).ConfigureAwait(false);
            await pipeWriter.FlushAsync().ConfigureAwait(false);

            string rawHandshakeResponse = await TaskUtilities.RunWithTimeout(pipeReader.ReadLineAsync(), HANDSHAKE_TIMEOUT, stoppingToken).ConfigureAwait(false);
            SdkHandshakeResponseMessage handshakeResponse = ParseHandshake(rawHandshakeResponse);
            CheckHandshakeResponse(handshakeResponse);
        }

        private SdkHandshakeResponseMessage ParseHandshake(string rawSdkHandshakeResponse)
        {
            // A reply that deserializes to any other message type ends the attempt with a general
            // exception, which ConnectToServer retries.
            if (deserializer.Deserialize(rawSdkHandshakeResponse) is SdkHandshakeResponseMessage serviceVersion)
            {
                return serviceVersion;
            }

            throw new Exception("Bad service response to handshake! Unable to connect.");
        }

        private void CheckHandshakeResponse(SdkHandshakeResponseMessage sdkHandshakeResponse)
        {
            // Stored before the check so that, after a rejection, CheckConnection can report the
            // service's version.
            serviceSdkVersion = sdkHandshakeResponse.ServiceSdkVersion;
            if (!sdkHandshakeResponse.ConnectionAllowed)
            {
                ClearHandshakeStatus();
                // ConnectToServer does not retry SdkMismatchException; it ends the background task
                // through ReaderThread.
                throw new SdkMismatchException(serviceSdkVersion, SdkVersion.Version);
            }
        }

        /// <summary>
        /// Tries up to HANDSHAKE_RETRY_COUNT times to get a fresh client connected and handshaken.
        /// For example, with failures on attempts 1 and 2 and success on attempt 3, tries is 2
        /// inside the loop, the condition raises it to 3, and the log reports try 3.
        /// </summary>
        private async Task ConnectToServer(CancellationToken stoppingToken)
        {
            int tries = 0;
            bool serverCompatible = false;
            do
            {
                // Wait for connection
                try
                {
                    logger.LogTrace("Waiting for connection...");
                    await ReconnectPipeClient().ConfigureAwait(false);
                    await pipeClient.ConnectAsync(stoppingToken).ConfigureAwait(false);
                    logger.LogTrace("Connected to server!");

                    await pipeWriteLock.WaitAsync(stoppingToken).ConfigureAwait(false);
                    try
                    {
                        // leaveOpen is true on both wrappers, so disposing them after the
                        // handshake does not close the pipe that ReaderLoop reads next.
                        using (StreamWriter pipeWriter = new StreamWriter(pipeClient, Encoding.Default, 1024, true))
                        using (StreamReader pipeReader = new StreamReader(pipeClient, Encoding.Default, true, 1024, true))
                        {
                            await DoHandshake(pipeReader, pipeWriter, stoppingToken).ConfigureAwait(false);
                            serverCompatible = true;
                        }
                    }
                    finally
                    {
                        pipeWriteLock.Release();
                    }

                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (SdkMismatchException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    // tries counts from zero, so this rethrows on the tenth attempt (tries == 9)
                    // instead of waiting once more.
                    if (tries >= HANDSHAKE_RETRY_COUNT - 1)
                    {
                        throw;
                    }

                    logger.LogError(string.Format("Handshake with service failed! Unable to connect. {0} {1}", tries, e.Message));
                    await delayHelper.Delay(HANDSHAKE_RETRY_DELAY, stoppingToken).ConfigureAwait(false);
                }
            } while (++tries < HANDSHAKE_RETRY_COUNT && !serverCompatible);

            logger.LogTrace("Connected to WELNOBEX on try {Tries}!", tries);
            logger.LogInformation("Service SDK version: {ServiceSdkVersion}", serviceSdkVersion);
        }

        /// <summary>
        /// The outer loop reconnects whenever the pipe is down. The inner loop reads one line per
        /// message until the server closes the pipe, the connection drops, or cancellation is
        /// requested. ConnectToServer is called outside the try, so its exceptions end the loop and
        /// reach ReaderThread.
        /// </summary>
        private async Task ReaderLoop(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Wait for connection
                if (!IsConnected())
                {
                    await ConnectToServer(stoppingToken).ConfigureAwait(false);
                }

                try
                {
                    using (StreamReader pipeReader = new StreamReader(pipeClient, Encoding.Default, true, 1024, true))
                    {
                        // Reached after ConnectToServer has completed the handshake, so the
                        // connection is announced as ready here.
                        SetHandshakeStatus();
                        while (!stoppingToken.IsCancellationRequested && IsConnected())
                        {
                            string message = await pipeReader.ReadLineAsync().ConfigureAwait(false);

                            // ReadLineAsync returns null at end of stream, meaning the server
                            // closed its end.
                            if (message == null)
                            {
                                // Connection closed
                                break;
                            }

                            // A line that fails to parse, or whose handling throws, is logged and
                            // skipped, and the connection stays open.
                            try
                            {
                                if (deserializer.Deserialize(message) is BaseMessage incomingMessage)
                                {
                                    messageBroker.HandleIncomingMessage(incomingMessage);
                                }
                            }
                            catch (Exception e)
                            {
                                logger.LogError(string.Format("Error {0} parsing line: {1}", e, message));
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // continue re-tests the loop condition, which exits once the token is
                    // cancelled.
                    continue;
                }
                catch (Exception e)
                {
                    // If there is an error, just try to reconnect
                    logger.LogError(string.Format("Got IPC exception {0} with stack trace {1}!", e, e.StackTrace));
                    // Other pipe errors fall through to finally, and the next pass reconnects.
                    continue;
                }
                finally
                {
                    // Runs on every exit from the reading block. The disconnect is announced and
                    // the client disposed, so the next pass's IsConnected check leads to
                    // ConnectToServer, which builds a new client.
                    ClearHandshakeStatus();
                    pipeClient.Dispose();
                }
            }
        }

        /// <summary>
        /// Turns whatever ended ReaderLoop into a log entry, so ExecuteAsync completes without
        /// faulting. finally marks the task terminated, so CheckConnection reports the final cause
        /// rather than waiting for a reconnect.
        /// </summary>
        private async Task ReaderThread(CancellationToken stoppingToken)
        {
            try
            {
                await ReaderLoop(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Logged in some other place
                logger.LogTrace("Task ended, server connection cancelled");
            }
            catch (SdkMismatchException e)
            {
                logger.LogCritical("Client version " + e.ClientSdkVersion +
                    " is not compatible with the installed version of CST, " + e.ServiceSdkVersion + "! " +
                    "Please contact your application vendor.");
            }
            catch (Exception e)
            {
                logger.LogCritical("Unable to complete handshake with WELNOBEX! Please try again later!");
                logger.LogCritical(string.Format("Exception: {0}", e));
            }
            finally
            {
                backgroundTaskTerminated = true;
                pipeClient.Dispose();
            }
        }

        /// <summary>
        /// Rejects sends until the reader has connected and handshaken. The message is serialized
        /// outside the lock, then written under the lock as one newline-terminated line, the same
        /// framing ReaderLoop uses for incoming messages.
        /// </summary>
        public async Task SendMessageAsync(BaseMessage theMessage)
        {
            if (!(IsConnected() && handshakeStatus))
            {
                throw new NoConnectionException();
            }

            string serializedMessage = serializer.Serialize(theMessage);
            logger.LogTrace("Sending message: " + serializedMessage);

            await pipeWriteLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // leaveOpen is true, so disposing the writer does not close the shared pipe.
                using (StreamWriter pipeWriter = new StreamWriter(pipeClient, Encoding.Default, 1024, true))
                {
                    await pipeWriter.WriteLineAsync(serializedMessage).ConfigureAwait(false);
                    await pipeWriter.FlushAsync().ConfigureAwait(false);
                }
            }
            finally
            {
                pipeWriteLock.Release();
            }
        }

        protected async override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await ReaderThread(stoppingToken).ConfigureAwait(false);
        }

        public string GetServiceSdkVersion()
        {
            return serviceSdkVersion;
        }

        /// <summary>
        /// Returns quietly when the client is connected and handshaken; otherwise it picks an error
        /// message from the recorded state, checked in this order.
        /// </summary>
        public void CheckConnection()
        {
            bool connected = IsConnected();
            if (connected && handshakeStatus)
            {
                // Connection fine, do not throw
                return;
            }

            // If we want an exception due to no connection, handshake never success
            if (!connected && !backgroundTaskTerminated)
            {
                // If the service pipe name exists locally but this client is not connected, the
                // pipe is up but not accepting it (ClientAppMessageTransport serves that name with
                // 16 connections), so this is reported as the user limit.
                throw new NoConnectionException(namedPipeHelper.LocalNamedPipeExists("IntelCstServicePipe") 
                    ? "Max users limit exceeded, Please try again later."
                    : "Service is not running.");
            }

            // If we want an exception by failing sdk version compatibility, message will be empty
            if (!String.IsNullOrEmpty(serviceSdkVersion))
            {
                // A non-empty version means a handshake reply was recorded since the last
                // reconnect; on this path it is reported as an incompatibility.
                throw new NoConnectionException(
                    "CST client SDK version " + SdkVersion.Version + " is not compatible with " +
                    "service SDK version " + serviceSdkVersion + "!");
            }

            // Reached when no version was recorded, for example after the background task ended on
            // timeouts or a bad reply.
            throw new NoConnectionException("Unable to complete handshake with service!");
        }
    }
}
