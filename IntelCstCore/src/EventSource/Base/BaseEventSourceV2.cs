using Intel.Cst.Core.SensorEvent;

namespace Intel.Cst.Core.EventSource.Base;

/// <summary>
/// Abstract class that with the thread safety common code
/// All concrete implementations should be a simple class that has the logic for the data it queries and
/// caches and notifies using the events. This includes querying IPF directly or subscribing to IPF's
/// event stream directly.
/// </summary>
/// <typeparam name="T"></typeparam>
internal abstract class BaseEventSourceV2<T> : IEventSource<T>, IOptionalEventSource<T>, IDisposable
    where T : AbstractSensorEvent
{
    /// <summary>
    /// Subclasses provide a logger to use
    /// </summary>
    protected readonly ILogger logger;

    /// <summary>
    /// Handler bookkeeping is delegated to the manager; every call into it here is made under
    /// stateLock.
    /// </summary>
    private readonly EventSourceSubscriptionManager<T> subscriptionManager;
    /// <summary>
    /// Protected so subclasses can hold the same lock while changing the state that CurrentStatus
    /// reads.
    /// </summary>
    protected readonly SemaphoreSlim                   stateLock = new(1, 1);

    protected BaseEventSourceV2(ILoggerFactory loggerFactory)
    {
        logger              = loggerFactory.CreateLogger<BaseEventSource<T>>();
        // The manager calls these back on the first subscribe, the last unsubscribe and each new
        // registration.
        subscriptionManager = new EventSourceSubscriptionManager<T>(loggerFactory.CreateLogger<EventSourceSubscriptionManager<T>>(), TryEnableSubscriptions, TryReleaseSubscriptions, CurrentStatus);
    }

    /// <summary>
    /// Should query our current status. Returns a null event if not yet initialized
    /// *Note: This is under stateLock.
    /// </summary>
    /// <returns></returns>
    protected abstract T CurrentStatus();

    /// <summary>
    /// Should setup our event callbacks...
    /// </summary>
    /// <returns></returns>
    protected abstract Task TryEnableSubscriptions();

    /// <summary>
    /// This should unregister all event callbacks that are currently registered
    /// </summary>
    protected abstract Task TryReleaseSubscriptions();

    private void CheckDispose()
    {
        // Volatile read, so a dispose on another thread is seen before the lock is taken.
        if (disposedValue) throw new ObjectDisposedException(GetType().ToString());
    }

    /// <summary>
    /// Registers the given handler
    /// </summary>
    /// <param name="handler"></param>
    public async Task RegisterEventHandler(EventHandler<T> handler)
    {
        CheckDispose();
        await stateLock.WaitAsync();
        try
        {
            await subscriptionManager.RegisterEventHandler(handler!);
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// Unregisters the given handler
    /// </summary>
    /// <param name="handler"></param>
    public async Task UnregisterEventHandler(EventHandler<T> handler)
    {
        CheckDispose();
        await stateLock.WaitAsync();
        try
        {
            await subscriptionManager.UnregisterEventHandler(handler!);
        }
        finally
        {
            stateLock.Release();
        }
    }

    public async Task RegisterOptionalEventHandler(EventHandler<T> handler)
    {
        CheckDispose();
        await stateLock.WaitAsync();
        try
        {
            // Optional handlers are stored only; they never trigger TryEnableSubscriptions.
            subscriptionManager.RegisterOptionalEventHandler(handler!);
        }
        finally
        {
            stateLock.Release();
        }
    }

    public async Task UnregisterOptionalEventHandler(EventHandler<T> handler)
    {
        CheckDispose();
        await stateLock.WaitAsync();
        try
        {
            subscriptionManager.UnregisterOptionalEventHandler(handler!);
        }
        finally
        {
            stateLock.Release();
        }
    }

    public async ValueTask<bool> IsEventActive()
    {
        CheckDispose();
        await stateLock.WaitAsync();
        try
        {
            // Reports whether any required handler is registered; optional handlers alone give
            // false.
            return subscriptionManager.IsEventRegistered();
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// Subclasses should call this to update their current state
    /// </summary>
    /// <param name="newStatus"></param>
    protected void OnStateUpdated(T newStatus)
    {
        // Not under stateLock, so handlers run on the caller's thread and may call back into this
        // source.
        subscriptionManager.SendEvent(newStatus);
    }

    #region IDisposable

    private volatile bool disposedValue;

    private void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            // Set first so repeated or concurrent Dispose calls release subscriptions only once.
            disposedValue = true;

            logger.LogTrace($"{{ClassName}}.{{MethodName}}({{Disposing}}) starting...", GetType(), nameof(Dispose), disposing);
            // The returned task is not awaited; release continues after Dispose returns.
            TryReleaseSubscriptions();
        }
    }

    ~BaseEventSourceV2()
    {
        Dispose(disposing: false);
    }


    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    #endregion
}
