/*
 * Hosted service that keeps a pool of named pipe sessions in activePipes, each keyed by a session
 * id taken from an atomic counter. A new listening session is added by ExecuteAsync and
 * RemoveServer when the pool is below MaxPipeConnections and every registered session is
 * connected, and directly by CreateServer whenever a session's client connects. Each session gets
 * CreateServer, RemoveServer, ReportMessage and ReportHandshakeComplete as callbacks, so sessions
 * drive the pool's growth, clean-up and OnIpcConnectionChange events while incoming messages go to
 * the message broker. The SendMessageAsync overloads serialize once and write to sessions chosen
 * by user name, by session id or to all connected ones.
 */
using System.IO.Pipes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;

namespace Intel.Cst.Ipc
{
    abstract class NamedPipeServerMessageTransport<T> : BackgroundService, IServerMessageTransport<T>
    {
        private readonly IMessageBroker messageBroker;
        private readonly IMessageSerializer serializer;
        private readonly ILogger<NamedPipeServerMessageTransport<T>> logger;
        private readonly INamedPipeServerStreamFactory pipeFactory;
        private readonly IPipeServerFactory pipeServerFactory;
        /// <summary>
        /// Last session id handed out; Interlocked.Increment makes the first id 1 and keeps ids
        /// unique across threads.
        /// </summary>
        private long nextSessionId = 0;
        /// <summary>
        /// Milliseconds between ExecuteAsync checks; the default 5 * 60 * 1000 is 300000, five
        /// minutes.
        /// </summary>
        private readonly int failsafeDelay;
        /// <summary>
        /// Holds sessions still waiting for a client as well as connected ones, until RemoveServer
        /// takes them out.
        /// </summary>
        protected internal readonly ConcurrentDictionary<long, INamedPipeServer> activePipes;
        private readonly IHandshakeStrategy handshakeStrategy;

        internal abstract int MaxPipeConnections { get; }
        internal abstract int MaxRetries { get; }
        internal abstract int RetryDelayInMilliseconds { get; }
        internal abstract string IpcPipeName { get; }

        public event IpcConnectionChange OnIpcConnectionChange;

        public NamedPipeServerMessageTransport(ILogger<NamedPipeServerMessageTransport<T>> logger, IMessageBroker messageBroker, IMessageSerializer serializer, INamedPipeServerStreamFactory pipeFactory, IPipeServerFactory pipeServerFactory, IHandshakeStrategy handshakeStrategy, int failsafeDelay = 5 * 60 * 1000)
        {
            this.logger = logger;
            this.messageBroker = messageBroker;
            this.serializer = serializer;
            this.pipeFactory = pipeFactory;
            this.pipeServerFactory = pipeServerFactory;
            this.handshakeStrategy = handshakeStrategy;
            this.failsafeDelay = failsafeDelay;
            activePipes = new ConcurrentDictionary<long, INamedPipeServer>();
        }

        /// <summary>
        /// Sends to every session whose Username matches exactly, scanning activePipes up to
        /// MaxRetries times and waiting RetryDelayInMilliseconds after each pass that finds none.
        /// Example: MaxRetries 3, delay 500 and no match give three scans and three 500 ms waits,
        /// then NoConnectionException. With MaxRetries zero or less no scan runs and it throws at
        /// once. Any failed send surfaces from Task.WhenAll.
        /// </summary>
        public async Task SendMessageAsync(string username, BaseMessage theMessage)
        {
            bool connectionFound = false;
            int retries = 0;
            string serializedMessage = serializer.Serialize(theMessage);

            logger.LogTrace("NamedPipeServerMessageTransport.SendMessageAsync() Sending message " + serializedMessage + " to specified user!");

            List<Task> msgTasks = new List<Task>();

            while (retries < MaxRetries && !connectionFound)
            {
                retries++;
                foreach (KeyValuePair<long, INamedPipeServer> pipePair in activePipes)
                {
                    if (string.Equals(username, pipePair.Value.Username))
                    {
                        msgTasks.Add(pipePair.Value.SendMessageAsync(serializedMessage));
                        connectionFound = true;
                    }
                }
                if (!connectionFound)
                {
                    await Task.Delay(this.RetryDelayInMilliseconds).ConfigureAwait(false);
                }
            }

            if (msgTasks.Count < 1)
            {
                throw new NoConnectionException();
            }

            await Task.WhenAll(msgTasks).ConfigureAwait(false);

        }

        /// <summary>
        /// Unknown session ids throw NoConnectionException; a known session's own write errors pass
        /// through unchanged.
        /// </summary>
        public async Task SendMessageAsync(long sessionId, BaseMessage theMessage)
        {
            if (activePipes.TryGetValue(sessionId, out INamedPipeServer theServer))
            {
                String serializedMessage = serializer.Serialize(theMessage);
                logger.LogTrace($"{nameof(NamedPipeServerMessageTransport<T>)}.{nameof(SendMessageAsync)}() Sending message {serializedMessage} to session {sessionId}");
                await theServer.SendMessageAsync(serializedMessage).ConfigureAwait(false);
            }
            else
            {
                throw new NoConnectionException();
            }
        }

        /// <summary>
        /// Broadcast to sessions that report connected; with none, WhenAll over the empty list
        /// completes at once and nothing is sent.
        /// </summary>
        public async Task SendMessageAsync(BaseMessage theMessage)
        {

            string serializedMessage = serializer.Serialize(theMessage);
            if (activePipes.Count > 0)
            {
                logger.LogTrace("NamedPipeServerMessageTransport.SendMessageAsync() Sending message " + serializedMessage + " to all sessions!");
            }

            List<Task> msgTasks = new List<Task>();
            foreach (KeyValuePair<long, INamedPipeServer> pipePair in activePipes)
            {
                if (pipePair.Value.IsConnected())
                {
                    msgTasks.Add(pipePair.Value.SendMessageAsync(serializedMessage));
                }
            }

            await Task.WhenAll(msgTasks).ConfigureAwait(false);
        }

        /// <summary>
        /// Failsafe loop: every failsafeDelay ms it adds a listening session when there is room and
        /// no session sits idle. Example: MaxPipeConnections 3 with two sessions, both connected,
        /// creates a third; if one of them is still waiting for a client, nothing is added.
        /// Cancelling the token ends the loop by making Task.Delay throw.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                if (activePipes.Count < MaxPipeConnections && activePipes.Count == NumberOfActiveConnections())
                {
                    try
                    {
                        CreateServer(stoppingToken);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError($"{nameof(NamedPipeServerMessageTransport<T>)}.{nameof(ExecuteAsync)}() Got exception while making new pipe server: {ex} Stack Trace: {ex.StackTrace}");
                    }
                }

                await Task.Delay(this.failsafeDelay, stoppingToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Equals activePipes.Count only when no registered session is still waiting for a client.
        /// </summary>
        private int NumberOfActiveConnections()
        {
            int count = 0;
            foreach (var theServer in this.activePipes)
            {
                if (theServer.Value.IsConnected())
                {
                    count++;
                }
            }
            return count;
        }
        /// <summary>
        /// True when more than one session is registered, or when the only registered one reports
        /// connected.
        /// </summary>
        public bool IsConnected()
        {
            bool isConnected = activePipes.Count > 1;
            if (!isConnected && activePipes.Count == 1)
            {
                foreach (KeyValuePair<long, INamedPipeServer> pipePair in activePipes)
                {
                    if (pipePair.Value.IsConnected())
                    {
                        isConnected = true;
                    }
                }
            }

            return isConnected;
        }

        public bool IsConnected(long sessionId)
        {
            bool isConnected = false;
            if (activePipes.TryGetValue(sessionId, out INamedPipeServer theServer))
            {
                isConnected = theServer.IsConnected();
            }

            return isConnected;
        }

        /// <summary>
        /// string.Equals here is an ordinal, case-sensitive comparison; the scan stops at the first
        /// connected match.
        /// </summary>
        public bool IsConnected(string username)
        {
            bool isConnected = false;
            foreach (KeyValuePair<long, INamedPipeServer> pipePair in activePipes)
            {
                if (string.Equals(username, pipePair.Value.Username) && pipePair.Value.IsConnected())
                {
                    isConnected = true;
                    break;
                }
            }

            return isConnected;
        }        

        /// <summary>
        /// Passed to each session as its termination callback, so it runs when that session's
        /// RunAsync ends. TryRemove makes a repeated call for the same id skip disposal and the
        /// event. Afterwards the pool gets a new listener if there is room and none is idle.
        /// </summary>
        private void RemoveServer(long sessionToRemove, CancellationToken stoppingToken)
        {
            if (activePipes.TryRemove(sessionToRemove, out INamedPipeServer removedServer))
            {
                try
                {
                    removedServer.Dispose();
                }
                catch (Exception ex)
                {
                    logger.LogError($"{nameof(NamedPipeServerMessageTransport<T>)}.{nameof(CreateServer)}() Exception while disposing pipe: {ex}");
                }

                // Raised after disposal with false, carrying the user name the session had looked
                // up.
                OnIpcConnectionChange?.Invoke(sessionToRemove, removedServer.Username, false);
            }

            if (activePipes.Count < MaxPipeConnections && activePipes.Count == NumberOfActiveConnections())
            {
                CreateServer(stoppingToken);
            }

        }

        /// <summary>
        /// Handshake callback: reports the session as connected with true, after its Username
        /// lookup has run.
        /// </summary>
        private void ReportHandshakeComplete(INamedPipeServer pipeServer)
        {
            OnIpcConnectionChange?.Invoke(pipeServer.SessionId, pipeServer.Username, true);
        }

        /// <summary>
        /// An override returning true makes the factory apply the administrators-only access rule.
        /// </summary>
        protected virtual bool IsAdminOnly()
        {
            return false;
        }

        /// <summary>
        /// Builds the OS pipe stream and wraps it in a session wired to this transport's callbacks;
        /// typeof(T) names the transport in the session's log lines.
        /// </summary>
        private INamedPipeServer CreatePipeServer(long sessionId, string pipeName = "IntelCstServicePipe")
        {
            NamedPipeServerStream pipeServer = pipeFactory.GetNamedPipeServer(pipeName, this.MaxPipeConnections, this.IsAdminOnly());
            return pipeServerFactory.CreatePipeServer(sessionId, pipeServer, CreateServer, RemoveServer, ReportMessage, ReportHandshakeComplete, handshakeStrategy, typeof(T).ToString());
        }

        /// <summary>
        /// Registers and starts one new session when not cancelled and below MaxPipeConnections.
        /// The session's RunAsync task is not awaited; only faults reach the continuation, which
        /// logs them. Creation errors are logged rather than thrown, so callers such as a session's
        /// connection callback carry on.
        /// </summary>
        private void CreateServer(CancellationToken stoppingToken)
        {
            long sessionId;

            if (!stoppingToken.IsCancellationRequested && activePipes.Count < this.MaxPipeConnections)
            {
                sessionId = Interlocked.Increment(ref this.nextSessionId);
                logger.LogTrace($"{nameof(NamedPipeServerMessageTransport<T>)}.{nameof(CreateServer)}() Creating session {sessionId}.");

                try
                {
                    var pipeServer = CreatePipeServer(sessionId, IpcPipeName);

                    // If the id is already taken, the new session is disposed instead of started.
                    if (!this.activePipes.TryAdd(sessionId, pipeServer))
                    {
                        logger.LogWarning($"{nameof(NamedPipeServerMessageTransport<T>)}.{nameof(CreateServer)}() Duplicate session ID {sessionId}! This shouldn't happen!");
                        pipeServer.Dispose();
                    }
                    else
                    {
                        pipeServer.RunAsync(stoppingToken).ContinueWith((ex) => logger?.LogError($"Exception in PS thread {sessionId}: {ex.Exception} {ex.Exception?.Message}"), TaskContinuationOptions.OnlyOnFaulted);
                    }
                }
                catch (Win32Exception ex)
                {
                    logger.LogError($"{nameof(NamedPipeServerMessageTransport<T>)}.{nameof(CreateServer)}() Unable to create named pipe server! Win32 error: {ex.ErrorCode}, {ex.Message}.");
                }
                catch (Exception ex)
                {
                    logger.LogError($"{nameof(NamedPipeServerMessageTransport<T>)}.{nameof(CreateServer)}() Got exception while making new pipe server: {ex} Stack Trace: {ex.StackTrace}");
                }
            }
            else
            {
                if (stoppingToken.IsCancellationRequested)
                {
                    logger.LogTrace($"{nameof(NamedPipeServerMessageTransport<T>)}.{nameof(CreateServer)}() Server stop requested.");
                }
                else
                {
                    logger.LogTrace($"{nameof(NamedPipeServerMessageTransport<T>)}.{nameof(CreateServer)}() Maximum client connections reached!");
                }
            }
        }

        /// <summary>
        /// Message callback for every session; whatever a session's read loop accepts is passed on
        /// to the broker.
        /// </summary>
        private void ReportMessage(BaseMessage receivedMessage)
        {
            this.messageBroker.HandleIncomingMessage(receivedMessage);
        }

        public void CheckConnection()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Disposes every session, then empties the pool before the base service is disposed.
        /// </summary>
        public override void Dispose()
        {
            foreach(var serverPair in this.activePipes)
            {
                serverPair.Value.Dispose();
            }
            this.activePipes.Clear();
            base.Dispose();
        }
    }
}
