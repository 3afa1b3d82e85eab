/*
 * Lets a component report that a brightness restore has completed, and forwards each report to the
 * subscribed handlers. Handlers are added and removed under a semaphore, and a handler already
 * subscribed is skipped. Reports run without the lock and invoke handlers synchronously on the
 * reporter's thread.
 */
using Microsoft.Extensions.Logging;
using Intel.Cst.Core.SensorEvent;

namespace Intel.Cst.Core.EventSource.NonIpf;

/**
 * Event source used to monitor for and register brightness restore events.
 */
class BrightnessRestoreEventSource : IEventSource<BrightnessRestoreCompleteEvent>, IBrightnessRestoreEventReporter
{
    
    private readonly ILogger<BrightnessRestoreEventSource> logger;
    
    private event EventHandler<BrightnessRestoreCompleteEvent>? OnBrightnessRestoreComplete;

    private readonly SemaphoreSlim eventHandlerLock = new SemaphoreSlim(1, 1);
    
    public BrightnessRestoreEventSource(ILogger<BrightnessRestoreEventSource> logger)
    {
        this.logger = logger;
    }
    
    public async Task RegisterEventHandler(EventHandler<BrightnessRestoreCompleteEvent> handler)
    {
        await eventHandlerLock.WaitAsync();
        try
        {
            // Skipping an already-subscribed handler means repeated registration still gives one
            // call per report.
            if (OnBrightnessRestoreComplete == null || !OnBrightnessRestoreComplete.GetInvocationList().Contains(handler))
                OnBrightnessRestoreComplete += handler;
        }
        finally
        {
            eventHandlerLock.Release();
        }
    }

    public async Task UnregisterEventHandler(EventHandler<BrightnessRestoreCompleteEvent> handler)
    {
        await eventHandlerLock.WaitAsync();
        try
        {
            OnBrightnessRestoreComplete -= handler;
        }
        finally
        {
            eventHandlerLock.Release();
        }
    }
    
    public void ReportBrightnessRestore(BrightnessRestoreCompleteEvent evt)
    {
        logger.LogTrace("BrightnessRestoreEventSource.BrightnessRestoreCompleteEvent() Screen brightness restore complete reported!");
        // With no handlers the report is only logged. A handler's exception propagates to the
        // caller and stops the handlers after it.
        OnBrightnessRestoreComplete?.Invoke(this, evt);
    }
}
