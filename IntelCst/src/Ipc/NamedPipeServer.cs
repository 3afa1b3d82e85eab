/*
 * Serves one client session over a single named pipe stream, from waiting for a connection,
 * through a handshake, to a line-based read loop. RunAsync drives the whole life: it waits for a
 * client, fires the connection-received callback on the thread pool, runs ExecuteHandshake, looks
 * up the impersonated user name, marks the handshake complete, fires the handshake-success
 * callback and then reads lines until the stream ends. Reads and writes share pipeServer, and
 * pipeWriteLock lets only one writer in at a time, whether a message send or the handshake.
 * Incoming requests are stamped with Username and SessionId before reaching the message callback,
 * and the terminated callback runs on every exit from RunAsync.
 */
using Intel.Cst.Client;
using System.IO.Pipes;
using System;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Ipc
{
    class NamedPipeServer : INamedPipeServer
    {
        /// <summary>
        /// Upper bound in milliseconds for each flush in SendMessageAsync and for the pipe-drain
        /// wait after a failed handshake.
        /// </summary>
        private const int WRITE_TIMEOUT_MS = 3000;

        /// <summary>
        /// Shared error that RejectRequest sends back when a request arrives while Username is
        /// empty.
        /// </summary>
        private static readonly Error usernameError = new Error()
        {
            ErrorType = ErrorType.BadRequest,
            Description = "Unable to determine username!"
        };

        private readonly ILogger<NamedPipeServer> logger;
        private readonly NamedPipeServerStream pipeServer;
        private readonly IMessageSerializer serializer;
        private readonly IMessageDeserializer deserializer;
        private readonly Action<CancellationToken> connectionReceivedCallback;
        private readonly Action<long, CancellationToken> connectionTerminatedCallback;
        private readonly Action<BaseMessage> messageReceivedCallback;
        private readonly Action<NamedPipeServer> handshakeSuccessfulCallback;
        /// <summary>
        /// Count of one, so only one holder at a time; taken by SendMessageAsync for each message
        /// and by ExecuteHandshake for the whole handshake.
        /// </summary>
        private readonly SemaphoreSlim pipeWriteLock;
        private readonly IHandshakeStrategy handshakeStrategy;
        /// <summary>
        /// One writer reused for every outgoing line, created with leaveOpen true so disposing it
        /// would not close pipeServer.
        /// </summary>
        private readonly StreamWriter pipeWriter;
        private readonly string transportType;

        public long SessionId { get; }
        public string Username { get; private set; }
        /// <summary>
        /// Set by RunAsync only after the handshake and the username lookup; until then
        /// SendMessageAsync refuses to write.
        /// </summary>
        private bool handshakeComplete;

        private bool disposedValue = false; // To detect redundant calls

        public NamedPipeServer(long sessionId, NamedPipeServerStream pipeServer, Action<CancellationToken> connectionReceivedCallback, Action<long, CancellationToken> connectionTerminatedCallback, Action<BaseMessage> messageReceivedCallback, Action<NamedPipeServer> handshakeSuccessfulCallback, IMessageSerializer serializer, IMessageDeserializer deserializer, IHandshakeStrategy handshakeStrategy, ILogger<NamedPipeServer> logger, string transportType)
        {
            this.SessionId = sessionId;
            this.pipeServer = pipeServer;
            this.connectionReceivedCallback = connectionReceivedCallback;
            this.connectionTerminatedCallback = connectionTerminatedCallback;
            this.messageReceivedCallback = messageReceivedCallback;
            this.handshakeSuccessfulCallback = handshakeSuccessfulCallback;
            this.serializer = serializer;
            this.deserializer = deserializer;
            this.handshakeStrategy = handshakeStrategy;
            this.logger = logger;
            Username = string.Empty;
            this.pipeWriteLock = new SemaphoreSlim(1, 1);
            // Text stays in the 1024-byte buffer until a flush or a full buffer, which is why
            // SendMessageAsync flushes after every line.
            this.pipeWriter = new StreamWriter(this.pipeServer, System.Text.Encoding.Default, 1024, true);
            this.transportType = transportType;
        }

        /// <summary>
        /// Writes one serialized message as a single line, then flushes it under the
        /// WRITE_TIMEOUT_MS bound of TaskUtilities.RunWithTimeout. Throws NoConnectionException
        /// when the pipe is disconnected or the handshake has not finished; the lock is released on
        /// every path.
        /// </summary>
        public async Task SendMessageAsync(string serializedMessage)
        {
            await this.pipeWriteLock.WaitAsync().ConfigureAwait(false);
            try
            {
                Log(LogLevel.Trace, "Starting SendMessageAsync");
                if (pipeServer.IsConnected && this.handshakeComplete)
                {
                    await this.pipeWriter.WriteLineAsync(serializedMessage).ConfigureAwait(false);
                    // The flush gets its own task so the timeout can bound it; flush errors are
                    // logged here and rethrown to the caller.
                    await TaskUtilities.RunWithTimeout(Task.Run(async () =>
                    {
                        try
                        {
                            await this.pipeWriter.FlushAsync().ConfigureAwait(false);
                            Log(LogLevel.Trace, "Completed SendMessageAsync flush");
                        }
                        catch (Exception ex)
                        {
                            Log(LogLevel.Error, $"Exception while flushing pipe: {ex}");
                            throw;
                        }
                    }), WRITE_TIMEOUT_MS).ConfigureAwait(false);
                    Log(LogLevel.Trace, "Completed SendMessageAsync");
                }
                else
                {
                    throw new NoConnectionException();
                }
            }
            finally
            {
                this.pipeWriteLock.Release();
            }
        }

        /// <summary>
        /// Every line carries the transport type and session id as structured fields, so output
        /// from several sessions can be told apart.
        /// </summary>
        private void Log(LogLevel level, string message)
        {
            logger.Log(level, "{TransportType} PS {SessionId}: {Message}", transportType, SessionId, message);
        }

        /// <summary>
        /// Runs the handshake strategy over a fresh reader and the shared writer while holding the
        /// write lock, so no SendMessageAsync call can write in the middle of it. On any failure it
        /// waits up to WRITE_TIMEOUT_MS for the pipe to drain, disconnects, and rethrows so
        /// RunAsync ends the session.
        /// </summary>
        private async Task ExecuteHandshake(CancellationToken stoppingToken)
        {
            await this.pipeWriteLock.WaitAsync(stoppingToken).ConfigureAwait(false);
            try
            {
                try
                {
                    // The reader is opened with leaveOpen true, so disposing it after the
                    // handshake keeps the pipe open for ReadTask.
                    using (StreamReader pipeReader = new StreamReader(pipeServer, System.Text.Encoding.Default, true, -1, true))
                    {
                        await this.handshakeStrategy.DoHandshake(pipeReader, this.pipeWriter, stoppingToken).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    // If we fail try to wait for the impersonation to end and then disconnect.
                    // Just call Disconnect by itself doesn't work properly so don't remove the wait.
                    try
                    {
                        await TaskUtilities.RunWithTimeout(Task.Run(() =>
                        {
                            pipeServer.WaitForPipeDrain();
                        }, stoppingToken), WRITE_TIMEOUT_MS, stoppingToken).ConfigureAwait(false);
                    }
                    catch (TimeoutException) { /* ignore */ }
                    catch (Exception drainEx)
                    {
                        Log(LogLevel.Warning, "Exception waiting for pipe drain! " + drainEx.Message);
                    }
                    // Disconnect runs even when the drain wait timed out or failed.
                    pipeServer.Disconnect();
                    Log(LogLevel.Warning, "Handshake failed with client! " + ex.Message);
                    throw;
                }
            }
            finally
            {
                this.pipeWriteLock.Release();
            }

        }

        /// <summary>
        /// Serves one connection; the task ends when the client leaves, the token is cancelled or a
        /// step throws. Cancellation is swallowed, other exceptions are logged, and
        /// connectionTerminatedCallback runs with this SessionId in finally whatever happened.
        /// </summary>
        public async Task RunAsync(CancellationToken stoppingToken)
        {
            try
            {
                Log(LogLevel.Trace, "Waiting for connection...");
                await pipeServer.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
                Log(LogLevel.Trace, "Got connection!");

                // Started on the thread pool and awaited only later, so the callback runs while
                // the handshake proceeds.
                Task callbackTask = Task.Run(() =>
                {
                    connectionReceivedCallback.Invoke(stoppingToken);
                });

                await ExecuteHandshake(stoppingToken).ConfigureAwait(false);

                // Username starts empty from the constructor; if the lookup fails it stays empty
                // and TagMessage then rejects every request.
                if (string.IsNullOrEmpty(Username))
                {
                    TryPopulateUsername();
                }

                // From here SendMessageAsync accepts writes, including the error replies that
                // TagMessage may send.
                this.handshakeComplete = true;

                Task handshakeSuccessfulTask = Task.Run(() =>
                {
                    handshakeSuccessfulCallback.Invoke(this);
                });

                // The read loop starts before the two callback tasks are awaited, so messages can
                // arrive while the callbacks are still running.
                var readTask = ReadTask(stoppingToken);

                await callbackTask.ConfigureAwait(false);
                await handshakeSuccessfulTask.ConfigureAwait(false);
                await readTask.ConfigureAwait(false);

            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, $"Got IPC exception {ex} with stack trace {ex.StackTrace}!");
            }
            finally
            {
                connectionTerminatedCallback.Invoke(SessionId, stoppingToken);
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the deserializer fails, after logging the raw
        /// text.
        /// </summary>
        private BaseMessage DeserializeMessage(string message)
        {            
            BaseMessage parsedMessage = null;
            try
            {
                parsedMessage = deserializer.Deserialize(message);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, $"Unable to parse message {message}! Exception: {ex}");
            }

            return parsedMessage;
        }

        /// <summary>
        /// GetImpersonationUserName asks the OS for the connected client's account name; any
        /// failure is logged and leaves Username empty.
        /// </summary>
        private void TryPopulateUsername()
        {
            try
            {
                Username = pipeServer.GetImpersonationUserName();
            }
            catch (Exception ex)
            {
                Username = string.Empty;
                Log(LogLevel.Warning, $"Unable to determine username - requests will fail! Exception: {ex}");
            }
        }

        /// <summary>
        /// Reads newline-delimited messages until the client closes the stream (ReadLineAsync
        /// returns null), the pipe disconnects or cancellation is seen. The token is not passed to
        /// ReadLineAsync, so cancellation is checked only between lines. A bad message never ends
        /// the loop: each failure is logged and the next line is read.
        /// </summary>
        private async Task ReadTask(CancellationToken stoppingToken)
        {
            using (StreamReader pipeReader = new StreamReader(pipeServer, System.Text.Encoding.Default, true, -1, true))
            {
                while (pipeServer.IsConnected && !stoppingToken.IsCancellationRequested)
                {
                    string message = await pipeReader.ReadLineAsync().ConfigureAwait(false);

                    if (message == null)
                    {
                        break;
                    }

                    Log(LogLevel.Trace, "Got message: $" + message);
                    // Example: a line that fails to parse yields null, which matches neither
                    // branch below and lands in the warning branch.
                    BaseMessage receivedMessage = DeserializeMessage(message);
                    // Requests, and the helper service's notifications and command responses, are
                    // forwarded to the broker; other types are dropped so clients cannot inject events.
                    if (receivedMessage != null && MessageHelper.IsSubclassOrBase(typeof(UserClientRequestMessage), receivedMessage.GetType()))
                    {
                        try
                        {
                            UserClientRequestMessage request = (UserClientRequestMessage)receivedMessage;
                            // When Username is empty, TagMessage replies with an error and throws
                            // ErrorException, which skips the callback below.
                            await TagMessage(request).ConfigureAwait(false);
                            try
                            {
                                messageReceivedCallback(request);
                            }
                            catch (Exception ex)
                            {
                                // A callback failure clears the requestor name on this request
                                // object and is logged; the loop keeps reading.
                                request.RequestorUsername = string.Empty;
                                Log(LogLevel.Error, $"Error {ex} handling message: {request}");
                            }
                        }
                        catch (ErrorException)
                        {
                            Log(LogLevel.Error, "Error determining username for message: " + message);
                        }
                        catch (InvalidCastException)
                        {
                            Log(LogLevel.Error, $"Unable to parse request! {receivedMessage}");
                        }
                    }
                    else if (receivedMessage is HelperServiceNotificationMessage || receivedMessage is HelperServiceResponseMessage)
                    {
                        messageReceivedCallback(receivedMessage);
                    }
                    else
                    {
                        Log(LogLevel.Warning, "Got a non-request message from a client! Ignoring...");
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites whatever the client put in the username and session fields with this
        /// session's own values.
        /// </summary>
        private async Task TagMessage(UserClientRequestMessage theMessage)
        {
            theMessage.RequestorUsername = Username;
            theMessage.SessionId = SessionId;
            if (string.IsNullOrEmpty(theMessage.RequestorUsername))
            {
                await RejectRequest(theMessage, usernameError).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends a RequestErrorMessage to this client through SendMessageAsync, then throws
        /// ErrorException so the caller stops handling the request. If the send itself fails, that
        /// exception propagates instead.
        /// </summary>
        private async Task RejectRequest(UserClientRequestMessage theMessage, Error theError)
        {
            String errString = serializer.Serialize(new RequestErrorMessage(theMessage, theError));

            await SendMessageAsync(errString).ConfigureAwait(false);
            throw new ErrorException(theError);
        }
        
        public bool IsConnected()
        {
            return pipeServer.IsConnected;
        }

        /// <summary>
        /// disposedValue makes repeated calls no-ops; only the disposing path releases pipeServer,
        /// the other path only logs.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // dispose managed state (managed objects).
                    this.pipeServer.Dispose();
                    Log(LogLevel.Trace, "Finished Dispose!");
                }
                else
                {
                    Log(LogLevel.Warning, "Pipe disposed by the GC!");
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
