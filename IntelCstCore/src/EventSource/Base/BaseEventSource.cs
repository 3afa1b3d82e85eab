/*
 * Manages a set of subscribers for sensor events of type T and subscribes to upstream callbacks
 * only while at least one regular handler is registered. The first regular handler causes the
 * callbacks to be registered in a fresh CallbackContainer, and removing the last one releases
 * them. Optional handlers receive the same events but never start or stop the upstream
 * subscription. Every registration change runs under StateLock. A new handler of either kind
 * immediately receives the current status when one is available.
 */
using Intel.Cst.Core.Bus;
using Intel.Cst.Core.SensorEvent;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.EventSource.Base;

internal abstract class BaseEventSource<T> : IEventSource<T>, IOptionalEventSource<T>, IDisposable where T : AbstractSensorEvent
{  
    private event EventHandler<T> OnEventTrigger;
    private event EventHandler<T> OnEventTriggerWeak;
    protected readonly ILogger logger;
    private readonly ILoggerFactory loggerFactory;
    private CallbackContainer callbackContainer;
    protected readonly SemaphoreSlim StateLock = new(1, 1);
    protected BaseEventSource(ILoggerFactory loggerFactory)
    {
        this.loggerFactory = loggerFactory;
        logger = loggerFactory.CreateLogger<BaseEventSource<T>>();
        callbackContainer = new CallbackContainer(loggerFactory);
    }

    /// <summary>
    /// When this returns null, or its result is null, newly registered handlers get no initial
    /// event.
    /// </summary>
    protected abstract Func<CancellationToken, Task<T>> CurrentStatusLambda { get; }
    /// <summary>
    /// Shall fill the CallbackContainer with callbacks from other base classes
    /// </summary>
    /// <param name="newCallbackContainer"></param>
    protected abstract Task RegisterCallbacks(CallbackContainer newCallbackContainer);
    protected abstract void ReleaseCallbacks();
    private void TryReleaseSubscriptions()
    {
        logger.LogTrace($"{GetType()}.{nameof(TryReleaseSubscriptions)}() Releasing upstream event registration, if any...");
        try
        {
            ReleaseCallbacks();
        }
        catch (Exception e)
        {
            logger.LogError($"{GetType()}.{nameof(TryReleaseSubscriptions)}() Exception while unsubscribing from events: {e}");
        }
        finally
        {
            // The null check covers a release that runs after the container is already gone, for
            // example Dispose following the last unregister.
            callbackContainer?.Dispose();
            callbackContainer = null;
        }
    }

    public async Task RegisterEventHandler(EventHandler<T> handler)
    {
        await StateLock.WaitAsync();
        try
        {
            // A duplicate registration returns early, so that handler gets no replay of the
            // current status.
            if (IsEventHandlerRegistered(handler))
            {
                return;
            }
                
            // This is captured before the add. Only the transition from zero to one handler
            // enables the upstream subscription.
            var isFirst = OnEventTrigger == null;

            OnEventTrigger += handler;

            if (isFirst)
            {
                // If subscribing throws, the exception is logged inside TryEnableSubscriptions and
                // the handler remains registered.
                await TryEnableSubscriptions();
            }

            logger.LogTrace($"{GetType()}.{nameof(RegisterEventHandler)}() Registered new event handler!");

            if (CurrentStatusLambda != null)
            {
                // This runs while StateLock is held, with an uncancellable token, so other
                // registration calls wait until it completes.
                var currentState = await CurrentStatusLambda(default);
                if (currentState != null)
                    handler?.Invoke(this, currentState);
            }
        }
        finally
        {
            StateLock.Release();
        }
    }

    private bool IsEventHandlerRegistered(EventHandler<T> handler)
    {
        // Delegates are compared by equality across the multicast invocation list.
        return OnEventTrigger != null && OnEventTrigger.GetInvocationList().Cast<EventHandler<T>>().Any(existingHandler => existingHandler == handler);
    }

    public async Task UnregisterEventHandler(EventHandler<T> handler)
    {
        await StateLock.WaitAsync();
        try
        {
            if (OnEventTrigger == null)
            {
                return;
            }
            // Removing a handler that was never added leaves the list unchanged. The list is then
            // still non-null, so the subscription is kept.
            OnEventTrigger -= handler;
            logger.LogTrace($"{GetType()}.{nameof(UnregisterEventHandler)}() Removed EventHandler!");
            if (OnEventTrigger == null)
            {
                TryReleaseSubscriptions();
            }
        }
        finally
        {
            StateLock.Release();
        }
    }

    /// <summary>
    /// This does not take StateLock. Regular handlers run before optional ones.
    /// </summary>
    protected void SendEvent(T newStatus)
    {
        OnEventTrigger?.Invoke(this, newStatus);
        OnEventTriggerWeak?.Invoke(this, newStatus);
    }
    protected void SendInvalidEventToOptionals(T newStatus)
    {
        OnEventTriggerWeak?.Invoke(this, newStatus);
    }

    private async Task TryEnableSubscriptions()
    {
        logger.LogTrace($"{GetType()}.{nameof(TryEnableSubscriptions)}() Subscribing to upstream events...");
        /* Safety measure. We don't want to call this twice */
        TryReleaseSubscriptions();
        try
        {
            callbackContainer = new CallbackContainer(loggerFactory);
            await RegisterCallbacks(callbackContainer);
        }
        catch (Exception e)
        {
            logger.LogError($"{GetType()}.{nameof(TryEnableSubscriptions)}() Exception while subscribing to events: {e}");
        }
    }


    public async Task RegisterOptionalEventHandler(EventHandler<T> handler)
    {
        await StateLock.WaitAsync();
        try
        {
            // Removing before adding keeps a single copy of the handler. Unlike the regular path,
            // re-registering still replays the current status.
            OnEventTriggerWeak -= handler;
            OnEventTriggerWeak += handler;

            logger.LogTrace($"{GetType()}.{nameof(RegisterOptionalEventHandler)}() Registered new weak event handler!");
            
            if (CurrentStatusLambda != null)
            {
                var currentState = await CurrentStatusLambda(default);
                if (currentState != null)
                    handler?.Invoke(this, currentState);
            }
        }
        finally
        {
            StateLock.Release();
        }
    }

    public async Task UnregisterOptionalEventHandler(EventHandler<T> handler)
    {
        await StateLock.WaitAsync();
        try
        {
            OnEventTriggerWeak -= handler;
            logger.LogTrace($"{GetType()}.{nameof(UnregisterOptionalEventHandler)}() Removed weak EventHandler!");
        }
        finally
        {
            StateLock.Release();
        }
    }

    public async ValueTask<bool> IsEventActive()
    {
        await StateLock.WaitAsync();
        try
        {
            // Only regular handlers count. A source with only optional handlers reports that it is
            // inactive.
            return OnEventTrigger != null;
        }
        finally
        {
            StateLock.Release();
        }
    }

    #region IDisposable

    private bool disposedValue;

    /// <summary>
    /// The disposedValue flag makes repeated calls do nothing. Upstream callbacks are released only
    /// when disposing is true, and registered handlers are not cleared.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                TryReleaseSubscriptions();
            }
            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
    #endregion
}
