/*
 * Lets other components report dim-complete and brightness-restore moments, and passes each report
 * on to the handlers subscribed for that event type. Subscriptions for both event types change
 * under one shared semaphore. A handler already in an invocation list is not added twice. Reports
 * don't take the lock: they invoke handlers synchronously on the reporter's thread, and a report
 * with no subscribers is only logged.
 */
using Microsoft.Extensions.Logging;
using Intel.Cst.Core.SensorEvent;

namespace Intel.Cst.Core.EventSource.NonIpf;

/**
 * Event source used to monitor for and register brightness change events.
*/
class BrightnessActionEventSource : IEventSource<DimCompleteEvent>, IEventSource<BrightnessRestoreEvent>, IBrightnessEventReporter
{
    
    private readonly ILogger<BrightnessActionEventSource> logger;

    public BrightnessActionEventSource(ILogger<BrightnessActionEventSource> logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Each event type has its own multicast delegate, which stays null until the first handler is
    /// added.
    /// </summary>
    private event EventHandler<DimCompleteEvent>? OnDimComplete;
    private event EventHandler<BrightnessRestoreEvent>? OnBrightnessRestore;

    /// <summary>
    /// One lock guards both delegates, so register and unregister calls for either event type run
    /// one at a time.
    /// </summary>
    private readonly SemaphoreSlim eventHandlerLock = new SemaphoreSlim(1, 1);

    public async Task RegisterEventHandler(EventHandler<DimCompleteEvent> handler)
    {
        await eventHandlerLock.WaitAsync();
        try
        {
            // The invocation-list check makes registration idempotent. Registering the same
            // handler twice leaves one entry, so each report invokes it once.
            if (OnDimComplete == null || !OnDimComplete.GetInvocationList().Contains(handler))
                OnDimComplete += handler;
        }
        finally
        {
            eventHandlerLock.Release();
        }
    }

    public async Task UnregisterEventHandler(EventHandler<DimCompleteEvent> handler)
    {
        await eventHandlerLock.WaitAsync();
        try
        {
            // Removing a handler that was never added leaves the delegate unchanged.
            OnDimComplete -= handler;
        }
        finally
        {
            eventHandlerLock.Release();
        }
    }

    public async Task RegisterEventHandler(EventHandler<BrightnessRestoreEvent> handler)
    {
        await eventHandlerLock.WaitAsync();
        try
        {
            if (OnBrightnessRestore == null || !OnBrightnessRestore.GetInvocationList().Contains(handler))
                OnBrightnessRestore += handler;
        }
        finally
        {
            eventHandlerLock.Release();
        }
    }

    public async Task UnregisterEventHandler(EventHandler<BrightnessRestoreEvent> handler)
    {
        await eventHandlerLock.WaitAsync();
        try
        {
            OnBrightnessRestore -= handler;
        }
        finally
        {
            eventHandlerLock.Release();
        }
    }

    public void ReportDimComplete(DimCompleteEvent evt)
    {    
        logger.LogTrace($"{nameof(BrightnessActionEventSource)}.{nameof(ReportDimComplete)}() Feature {evt.SourceFeature} reported dim complete at target {evt.DimTarget}");
        // An exception thrown by a handler propagates to the reporter and stops the handlers after
        // it in the list.
        OnDimComplete?.Invoke(this, evt);
    }

    public void ReportBrightnessRestore(BrightnessRestoreEvent evt)
    {
        logger.LogTrace("BrightnessActionEventSource.BrightnessRestoreEvent() Screen brightness restore reported!");
        OnBrightnessRestore?.Invoke(this, evt);
    }
}
