using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using System.Reflection;
using Intel.Ipf.CoreLib.Native.Shim;
using Microsoft.Extensions.Logging.Abstractions;

namespace Intel.Ipf.CoreLib.Native;

public class Connection : IConnection, IConnectionMonitor, IAsyncDisposable
{
    private const int EVENT_RECONNECT_TIMEOUT = 30000;
    
    // The list of event codes that require the handling process to cease
    // altogether as they would suggest we have a fatal error that the lack
    // of existing code cannot resolve.
    private static readonly ReturnCode[] fatalReturnCodes = new[]
    {
        ReturnCode.NotAuthorised
    };

    // Codes that should cause the session to be re-established because they
    // represent temporary errors that require a new connection completely 
    // reprocessed.
    private static readonly ulong[] reconnectReturnCodes = new[]
    {
        //E:ReqTimedOut
        (ulong)ReturnCode.StatusReqTimedOut,
        //E:ReceiveBufferTooSmall
        (ulong)ReturnCode.StatusRcvBufferTooSmall
    };
    
    private readonly ILoggerFactory logFactory;
    private readonly bool ownsLogFactory;
    private readonly ILogger logger;
    private readonly ConnectionInitializer initializer;
    private readonly IConnectionOptionsProvider optionsProvider;
    /// <summary>
    /// Throttles concurrent Execute and RegisterForEvents calls to the processor count, at least
    /// one. It is not a mutual-exclusion lock.
    /// </summary>
    private readonly SemaphoreSlim ipfLock;

    private volatile bool disposed;

    /// <summary>
    /// Static instance to support interop operations.
    /// The native event callbacks are static, so they reach the outer class
    /// through this instance.
    /// </summary>
    private static Connection? instance;

    private bool ipfConnectionActive;

    private static bool ipfInitStatus;

    /// <summary>
    /// Reads the last constructed instance without synchronization, so the result may be stale
    /// while a reconnect is in progress.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentlySynchronizedField")]
    internal static bool _IpfConnectionActive => instance?.ipfConnectionActive ?? false;
    
    /// <summary>
    /// Starts at 1 and wraps back to 1 after ulong.MaxValue, so a tag handed out by NextTag is
    /// never 0.
    /// </summary>
    private ulong sessionTag = 1;
    private readonly object sessionTagLock = new();

    /// <summary>
    /// Static, so the last SessionConnect result is shared by every instance. A NotAuthorised
    /// result blocks reconnects from the disconnect callback until a later connect attempt
    /// overwrites it.
    /// </summary>
    private static ReturnCode lastConnectionStatus = ReturnCode.Success;

    /// <summary>
    /// Singleton instance of an interop datatype which points to a C# method.
    /// This <b>must be</b> a field vs a local variable otherwise it will go out
    /// of scope and be garbage collected.
    /// </summary>
    private static readonly Wrapper.IPFAPI_EVENT_CALLBACK nativeDisconnectCallback = DisconnectCallback;
    
    /// <summary>
    /// Computed once from the static delegate field, which keeps the delegate rooted for as long as
    /// native code may call through this pointer.
    /// </summary>
    private static readonly IntPtr nativeDisconnectCallbackPtr =
        Marshal.GetFunctionPointerForDelegate(nativeDisconnectCallback);

    private static readonly object ipfInitLock = new object();
        
    /// <param name="loggerFactory">
    /// Logger factory to pass down to component parts of the whole <see cref="Connection"/> logic. If null, a
    /// <see cref="NullLoggerFactory"/> is used.
    /// </param>
    /// <param name="optionsProvider">
    /// Optional provider for connection configuration options. This will be used when we create an
    /// IPF session.
    /// </param>
    public Connection(ILoggerFactory? loggerFactory, IConnectionOptionsProvider? optionsProvider)
    {
        this.ownsLogFactory = loggerFactory == null;
        if (loggerFactory == null)
        {
            loggerFactory = new NullLoggerFactory();
        }

        this.logFactory = loggerFactory;
        
        EventRouter.logger = logFactory.CreateLogger("EventRouter");
        IpfDataMarshaler.SetLogger(logFactory.CreateLogger("IpfDataMarshaler"));
        
        this.logger = logFactory.CreateLogger("Connection");
        this.initializer = new ConnectionInitializer(
            InitializeWithoutLock, 
            Teardown,
            logFactory.CreateLogger("ConnectionInitializer"));
        // A null provider is allowed despite the null-forgiving operator. InitializeWithoutLock
        // then creates the session with IntPtr.Zero options.
        this.optionsProvider = optionsProvider!;
        
        // The last constructed Connection wins. The static native callbacks and
        // _IpfConnectionActive always act on this instance.
        instance = this;
        
        var c = Math.Max(Environment.ProcessorCount, 1);
        // Initial and maximum counts are equal, so each Release must match a prior Wait or
        // SemaphoreFullException is thrown.
        this.ipfLock = new SemaphoreSlim(c, c);
    }

    /// <summary>
    /// Invokes <see cref="Wrapper.IpfCore_Init"/>, which initializes the Embedded IPF Core Library.
    /// </summary>
    /// <returns>true if IpfCore_Init succeeded, false otherwise</returns>
    private bool InitializeIpf()
    {
        // IpfCore_Init and IpfCore_Exit are process-wide, so the init flag is static and guarded
        // by a static lock shared by all instances.
        lock (ipfInitLock)
        {
            if (!ipfInitStatus)
            {
                logger?.LogTrace("{ClassName}.{MethodName}() {IpfName}...",
                    nameof(Connection), nameof(InitializeIpf), nameof(Wrapper.IpfCore_Init));

                var initCode = Wrapper.IpfCore_Init();
                ipfInitStatus = initCode == 0;

                logger?.Log(
                    ipfInitStatus ? LogLevel.Trace : LogLevel.Error,
                    "{ClassName}.{MethodName}() {IpfName} returned code {InitCode}",
                    nameof(Connection), nameof(InitializeIpf), nameof(Wrapper.IpfCore_Init), initCode);
            }
            else
            {
                logger?.LogTrace(
                    "{ClassName}.{MethodName}() IPF already initialized!",
                    nameof(Connection), nameof(InitializeIpf));
            }
            return ipfInitStatus;
        }
    }

    /// <summary>
    /// Invokes <see cref="Wrapper.IpfCore_Exit"/>, which cleans up the Embedded IPF Core Library.
    /// </summary>
    private void UnloadIpf()
    {
        lock (ipfInitLock)
        {
            if (ipfInitStatus)
            {
                logger?.LogTrace("{IpfName}()...", nameof(Wrapper.IpfCore_Exit));
                Wrapper.IpfCore_Exit();
                ipfInitStatus = false;
                return;
            }

            logger?.LogTrace("{IpfName}() IPF core not initialized", nameof(Wrapper.IpfCore_Exit));
        }
    }


    /// <summary>
    /// Raised when the IPF connection goes up or down.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public event IpfConnectionChange? OnIpfConnectionChange;
    
    /// <summary>
    /// Whether the connection to IPF is up or not.
    /// </summary>
    public bool IpfConnectionActive => ipfConnectionActive;

    /// <summary>
    /// Gets an incremental numeric tag which is associated with this particular
    /// Sequence of interconnections.
    /// </summary>
    private ulong NextTag()
    {
        ulong tag;
        lock (sessionTagLock)
        {
            tag = sessionTag;
            // Example: when sessionTag is ulong.MaxValue, that value is returned and the next call
            // returns 1.
            sessionTag = sessionTag == ulong.MaxValue ? 1 : sessionTag + 1;
        }
        return tag;
    }

    /// <summary>
    /// Native callback invoked when a session is disconnected; marks the connection as down and,
    /// unless the last connection status was fatal, starts re-establishing the session.
    /// </summary>
    internal static void DisconnectCallback(ulong sessionId, uint eventType, string participantName, nint dataPtr, ulong context)
    {
        // Native code may still fire this after DisposeAsync. Returning here stops a disposed
        // connection from starting a reconnect.
        if (instance == null || instance.disposed)
        {
            return;
        }
        
        // The native context argument carries the session tag that was passed at registration.
        // ReconnectAsync matches on this tag to ignore disconnects of sessions that have already
        // been replaced.
        var session = new Session(sessionId, context);

        instance.logger?.LogWarning("{Session} disconnection detected. Attempting to re-establish connection...", session);

        instance.ipfConnectionActive = false;
        instance.OnIpfConnectionChange?.Invoke(false);
        
        // Reconnects only on a termination event and only while the last connect status was not
        // fatal. After NotAuthorised the connection stays down.
        if ((eventType == (int)ReturnCode.StatusTerminated) 
            && ConnectionAllowedInternal())
        {
            // Not awaited; the reconnect runs in the background so the native callback thread
            // returns at once.
            instance.initializer.ReconnectAsync(false, session);
        }
    }

    /// <summary>
    /// Starts the connection to the IPF server with default timeout. 
    ///
    /// Contacts IPF and does the data exchange to get everything in
    /// place to make subsequent calls to execute().
    /// This method must be called before you retrieve any data via IPF.
    ///
    /// To shut down the connection, use <see cref="End"/>.
    /// </summary>
    /// <exception cref="IpfException">
    ///			If any error occurs
    /// </exception>
    public async Task<bool> Start(CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return await Task.FromCanceled<bool>(cancellationToken);
        }

        // With force set, this reconnects even when a session is already initialized.
        await Task.Run(async () => await initializer.ReconnectAsync(true), cancellationToken);
        
        return true;
    }

    /// <summary>
    /// Disconnects the current IPF connection.
    /// </summary>
    /// <exception cref="IpfException">If an exception occurs.</exception>
    public void End()
    {
        var currentSession = initializer.GetSession();
        // Fire-and-forget: End returns before the session is torn down, and exceptions from
        // Teardown are not observed.
        Task.Run(() => Teardown(currentSession));
    }

    /// <returns>
    /// Event stream with the specified participant registered in it.
    /// </returns>
    /// <exception cref="IpfException">
    /// If any error occurs, including failure to create a thread to pull events
    /// in the background or a offending connection event.
    /// </exception>
    public async Task<IEventStream> RegisterForEvents(EventType eventType, string? participantName, CancellationToken cancellationToken = default)
    {
        await ipfLock.WaitAsync();
        try
        {
            // ProtectedRun first makes sure a session exists, reconnecting if none has been set up
            // yet.
            return await ProtectedRun(() => RegisterForEvents(eventType, participantName), cancellationToken);
        }
        catch (Exception e)
        {
            logger?.LogError($"Unable to register for event {eventType} due to exception {e}!"); 
            throw;
        }
        finally
        {
            ipfLock.Release();
        }
    }

    private IEventStream RegisterForEvents(EventType eventType, string? participantName)
    {
        var thisSession = initializer.GetSession();
        using var scope = logger.BeginScope(new Dictionary<string, object>
        {
            ["SessionID"] = thisSession.SessionId,
            ["SessionTag"] = thisSession.SessionTag,
            ["Method"] = "RegisterForEvents",
            ["EventType"] = eventType,
            ["ParticipantName"] = participantName!
        });
        logger.Log(LogLevel.Trace, "Starting {0}()", "RegisterForEvents");

        var eventMask = (uint)eventType;
        return new EventStream(logFactory, thisSession, eventMask, participantName);
    }

    /// <summary>
    /// This is used to **EXECUTE** a query against the IPF
    /// Server and get the response back. NOTE: Typically a FamilyAPI call is used instead of a call to execute().
    /// 
    /// In Node and Python this method has two outparameters, but the C# runtime doesn't so we have to return a
    /// <code>Tuple</code>.
    /// </summary>
    /// <param name="command">the command to be executed</param>
    /// <param name="reqPtr">pointer to the IPF Data Blob that has information on what the command is supposed to do</param>
    /// <param name="respPtr">pointer to the response Data Blob that will be passed back to the caller</param>
    /// <returns>the response data and the return code</returns>
    /// <exception cref="IpfException">
    /// If any error occurs, including failure to create a thread to pull events
    /// in the background or a offending connection event.
    /// </exception>
    public async Task<Tuple<IpfData, ReturnCode>> Execute(string command, IpfData reqPtr, IpfData respPtr, CancellationToken cancellationToken = default)
    {
        var retData = respPtr;
        var exitCode = ReturnCode.Success;
        await ipfLock.WaitAsync();
        try
        {
            // retData is passed by ref so a reallocated, larger response buffer reaches the
            // caller.
            exitCode = await ProtectedRun(() => Execute(command, reqPtr, ref retData), cancellationToken);
            return Tuple.Create(retData, exitCode);
        }
        finally
        {
            ipfLock.Release();
        }
    }

    private static bool ConnectionAllowedInternal()
    {
        return fatalReturnCodes.Contains(lastConnectionStatus) == false;
    }

    /// <summary>
    /// Connection Allowed status - is the connection allowed?
    /// </summary>
    /// <returns>true if connection is allowed, false connection is shutting down</returns>
    public bool ConnectionAllowed()
    {
        return ConnectionAllowedInternal();
    }

    internal static bool ConnectionRecoveryRequired(ulong ipfReturnCode)
    {
        return reconnectReturnCodes.Contains(ipfReturnCode);
    }

    private ReturnCode Execute(string command, IpfData reqPtr, ref IpfData respPtr)
    {
        var currentSession = initializer.GetSession();
        using var scope = logger.BeginScope(new Dictionary<string, object>
        {
            ["SessionID"] = currentSession.SessionId,
            ["SessionTag"] = currentSession.SessionTag,
            ["Method"] = nameof(Execute),
            ["Command"] = command
        });
        
        // The command's IpfData is created here, and only the response is marshaled and cleaned up
        // explicitly.
        var commandIpfData = IpfData.From(command);
        var respMarshaler = new IpfDataMarshaler();
        var respPtrNative = respMarshaler.MarshalManagedToNative(respPtr);
        
        logger.Log(LogLevel.Trace, "Starting {Function}({Session})", nameof(Wrapper.IpfCore_SessionExecute), currentSession);
        var status = Wrapper.IpfCore_SessionExecute(currentSession.SessionId, commandIpfData, reqPtr, respPtrNative);
        
        // C:SessionExecute_RcvBufferTooSmall 
        if (status == 1300)
        {
            logger.Log(LogLevel.Trace, "Response buffer is too small, re-allocating");
            try
            {
                var outputData = new Wrapper.CIpfData();
                Marshal.PtrToStructure(respPtrNative, outputData);
                respPtr.buf = new byte[outputData.data_len];
            }
            finally
            {
                // The first native copy is freed before a new copy is marshaled from the larger
                // buffer.
                respMarshaler.CleanUpNativeData(respPtrNative);
            }
            respPtrNative = respMarshaler.MarshalManagedToNative(respPtr);
            logger.Log(LogLevel.Trace, "Starting retry of {Function}() on {Session}", nameof(Wrapper.IpfCore_SessionExecute), currentSession);
            status = Wrapper.IpfCore_SessionExecute(currentSession.SessionId, commandIpfData,
                reqPtr, respPtrNative);
        }
        
        // The response is copied back to managed memory before the native copy is freed.
        respPtr = (IpfData)respMarshaler.MarshalNativeToManaged(respPtrNative);                 
        respMarshaler.CleanUpNativeData(respPtrNative);

        logger.Log(
            LogLevel.Trace,
            "Ended {MethodName}() with code {ReturnCode}",
            nameof(Execute), status);

        // Codes at or above EFIRST are errors. Lower codes are returned to the caller as status
        // values.
        if (status >= (uint)ReturnCode.EFIRST)
        {
            // Timeouts and buffer-too-small are handled by simulating a termination event for this
            // session. Its tag lets the reconnect replace exactly this session. The exception is
            // still thrown.
            if (ConnectionRecoveryRequired(status))
            {
                DisconnectCallback(
                    currentSession.SessionId,
                    (uint)ReturnCode.StatusTerminated,
                    null!,
                    IntPtr.Zero,
                    currentSession.SessionTag);
            }

            throw new IpfException("failed to execute '" + command + "'", status);
        }
        
        return (ReturnCode) status;
    }

    private async Task<T> ProtectedRun<T>(Func<T> func, CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return await Task.FromCanceled<T>(cancellationToken);
        }

        // initializer.ReconnectAsync(false) only connects when no session is established or
        // initializing, so this is normally a no-op.
        await Task.Run(() => initializer.ReconnectAsync(false), cancellationToken);
        return func();
    }

    private async Task<bool> Teardown(Session currentSession, bool delay = false)
    {
        // SessionId 0 means there is no native session. In that case only the connection-down
        // state and event are reported.
        if (currentSession.SessionId > 0)
        {
            logger?.Log(LogLevel.Trace, "{IpfName}({Session})...",
                nameof(Wrapper.IpfCore_SessionDisconnect), currentSession);
            
            Wrapper.IpfCore_SessionDisconnect(currentSession.SessionId);

            if (delay)
            {
                // Used by DisconnectAsync and the re-registration timeout path to leave a gap
                // between disconnecting and destroying the native session.
                await Task.Delay(3000);   
            }

            logger?.Log(LogLevel.Trace, "{IpfName}({Session})...",
                nameof(Wrapper.IpfCore_SessionDestroy), currentSession);

            Wrapper.IpfCore_SessionDestroy(currentSession.SessionId);

            initializer.InvalidateSession();
        }

        // Requires a constructed instance. The down event fires on every teardown, including the
        // one at the start of each connect attempt.
        instance!.ipfConnectionActive = false;
        instance.OnIpfConnectionChange?.Invoke(false);
        
        return await Task.FromResult(true);
    }

    private async Task<Session> InitializeWithoutLock(CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return await Task.FromCanceled<Session>(cancellationToken);
        }
        
        // Disable previous session, teardown support infrastructure...
        var currentSession = initializer.GetSession();
        
        // Any previous session is always destroyed before a new one is created, so at most one
        // native session is live.
        await Teardown(currentSession);
        // Initialize IPF...
        if (InitializeIpf() == false)
        {
            logger.Log(LogLevel.Error, "{IpfName}() IPF initialization failed!", nameof(Wrapper.IpfCore_Init));
            await Teardown(Session.None);
            return await Task.FromException<Session>(new IpfException(nameof(Wrapper.IpfCore_Init), 1));
        }
        
        // Create session object in IPF...
        logger.Log(LogLevel.Trace, "{0}()...", nameof(Wrapper.IpfCore_SessionCreate));
        ulong sessionId;
        var options = optionsProvider?.GetOptions();
        if (options == null)
        {
            sessionId = Wrapper.IpfCore_SessionCreate(IntPtr.Zero);
        }
        else
        {
            var sessionInfo = options.ToC();
            sessionId = Wrapper.IpfCore_SessionCreate(sessionInfo);
            if (!string.IsNullOrEmpty(sessionInfo.sdkVersion))
            {
                logger?.Log(LogLevel.Trace, "Server is using IPF SDK version " + sessionInfo.sdkVersion);
                // SessionCreate fills sdkVersion in sessionInfo, and the value is copied back to
                // the caller-supplied options.
                options.SdkVersion = sessionInfo.sdkVersion;
            }
        }
        if (sessionId == 0)
        {
            logger?.Log(LogLevel.Error, "{0}() = {1}", nameof(Wrapper.IpfCore_SessionCreate), sessionId);
            await Teardown(Session.None);
            return await Task.FromException<Session>(new IpfException(nameof(Wrapper.IpfCore_SessionCreate)));
        }

        var session = new Session(sessionId, NextTag());
        
        // Connect to IPF system using session object...
        logger?.Log(LogLevel.Trace, "{0}()...", nameof(Wrapper.IpfCore_SessionConnect));
        var status = Wrapper.IpfCore_SessionConnect(session.SessionId);
        // Recorded before any checks so that ConnectionAllowedInternal reflects the latest
        // attempt, whether it succeeded or failed.
        lastConnectionStatus = (ReturnCode) status;
        logger?.Log(LogLevel.Trace, "{0}() = {1}", nameof(Wrapper.IpfCore_SessionConnect), status);
        
        // A connect that succeeded after cancellation is torn down so the session does not leak.
        if (status == (uint)ReturnCode.Success && cancellationToken.IsCancellationRequested)
        {
            logger?.Log(LogLevel.Error, "Connect Session {0} was cancelled, disconnecting...", session);
            await Teardown(session);
            return await Task.FromCanceled<Session>(cancellationToken);
        }
                    
        if (fatalReturnCodes.Contains(lastConnectionStatus))
        {
            logger?.LogError("Fatal IPF connection error - aborting.");
            await Teardown(session);
            // UnauthorizedAccessException is the signal ReconnectLoop uses to stop retrying
            // instead of looping.
            throw new UnauthorizedAccessException();
        }

        if (status != (uint)ReturnCode.Success)
        {
            logger?.Log(LogLevel.Error, "Connect {0} was cancelled, last returned {1}", session, status);
            await Teardown(session);
            // Other connect failures surface as cancellations. ReconnectLoop treats them as
            // retryable and tries again after its delay.
            throw new TaskCanceledException();    
        }

        // Register with the session to be notified when we disconnect...
        const uint sessionDisconnected = (uint)ReturnCode.StatusTerminated;
        var disconnectCode = Wrapper.IpfCore_SessionRegisterEvent(
            session.SessionId, sessionDisconnected, IntPtr.Zero, nativeDisconnectCallbackPtr, session.SessionTag);
        
        if (disconnectCode != (uint)ReturnCode.Success)
        {
            logger?.Log(LogLevel.Error, "Disconnection callback failed to register, returned {0}", disconnectCode);
            await Teardown(session);
            return await Task.FromException<Session>(new IpfException(nameof(Wrapper.IpfCore_SessionRegisterEvent)));
        }
        
        logger?.Log(LogLevel.Trace, "{0}() succeeded for registering SESSION_DISCONNECTED", 
            nameof(Wrapper.IpfCore_SessionRegisterEvent));
        
        // Re-register all event streams that existed before this session was
        // created, giving up after a timeout.
        using (var timeoutTokenSource = new CancellationTokenSource())
        {
            var timeoutToken = timeoutTokenSource.Token;
            try
            {
                // Existing event streams are re-registered on the new session within
                // EVENT_RECONNECT_TIMEOUT ms (30 s).
                await TaskUtilities.RunWithTimeout(Task.Run(async () =>
                    {
                        if (EventRouter.ReregisterAllStreams(session, timeoutToken) == false)
                        {
                            logger?.Log(LogLevel.Error, "{0}() Unable to re-register all streams!", 
                                nameof(Wrapper.IpfCore_SessionRegisterEvent));
                            await Teardown(session);
                            await Task.FromException(new IpfException(nameof(Wrapper.IpfCore_SessionRegisterEvent)));
                        }

                        return 0;
                    }), 
                    EVENT_RECONNECT_TIMEOUT);

                // Cancels the token after success as well, so any work still observing it ends.
                timeoutTokenSource.Cancel();
            }
            catch (TimeoutException)
            {
                logger?.Log(LogLevel.Error, "{0}() failed due to timeout.", 
                    nameof(Wrapper.IpfCore_SessionRegisterEvent));

                // Cancel ReregisterAllStreams()...
                try
                {
                    timeoutTokenSource.Cancel();
                }
                catch (Exception e)
                {
                    logger?.Log(LogLevel.Error, $"{nameof(Wrapper.IpfCore_SessionRegisterEvent)}() " +
                                               $"Unable to cancel timeout token source due to {e}");
                }

                // Tear down the session that was just created...
                await Teardown(session, delay: true);
                await Task.FromException(new IpfException(nameof(Wrapper.IpfCore_SessionRegisterEvent)));
            }
        }
        
        // Report success...
        logger?.Log(LogLevel.Trace, "{0}() succeeded for re-registering all streams", 
            nameof(Wrapper.IpfCore_SessionRegisterEvent));
        
        logger?.Log(LogLevel.Trace, "IPF session {Session} created!", session);
        
        ipfConnectionActive = true;
        OnIpfConnectionChange?.Invoke(true);
        
        return session;
    }

    public async ValueTask DisposeAsync()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        
        logger?.LogTrace("{ClassName}.{MethodName}() Starting DisposeAsync...",
            nameof(Connection), nameof(DisposeAsync));
                
        await initializer.DisconnectAsync();
        logger?.LogTrace("{ClassName}.{MethodName}() IPF session destroyed!",
            nameof(Connection), nameof(DisposeAsync));
        
        // Unloads the process-wide library even if other Connection instances exist.
        UnloadIpf();        
        logger?.LogTrace("{ClassName}.{MethodName}() IPF unloaded!",
            nameof(Connection), nameof(DisposeAsync));
        
        // Dispose and delete anything that's actually disposable.
        if (logFactory != null && ownsLogFactory)
        {
            // Disposes the logger factory only when this connection created it.
            await DisposeResource(logFactory);    
        }
        
        if (ipfLock != null)
        {
            await DisposeResource(ipfLock);    
        }
        
        logger?.LogTrace("{ClassName}.{MethodName}() DisposeAsync complete!",
            nameof(Connection), nameof(DisposeAsync));
        GC.SuppressFinalize(this);
    }

    internal static async ValueTask DisposeResource(IDisposable resource)
    {
        if (resource is IAsyncDisposable asyncDisposable)
        {
            await asyncDisposable.DisposeAsync();
        }
        else
        {
            resource.Dispose();
        }
    }
}
