using Intel.Cst.Core.Util;
using Intel.Cst.Core.SensorEvent;

namespace Intel.Cst.Core.EventSource.Base;

 
/// <summary>
///  Encapsulates the common management of event subscriptions for an event source
/// </summary>
/// <typeparam name="T"></typeparam>
internal class EventSourceSubscriptionManager<T> where T : AbstractSensorEvent
{
    private readonly string                           logType;
    private readonly ILogger<EventSourceSubscriptionManager<T>> logger;

    private readonly Func<Task> initialSubscription;
    private readonly Func<Task> finalUnsubscription;
    private readonly Func<T?>         currentStatus;

    private event EventHandler<T?> EventTrigger;
    private event EventHandler<T?> EventTriggerWeak;

    /// <summary>
    /// Constructor for a new event source subscription
    /// </summary>
    /// <param name="logger">*NOTE*: Must be the logger for the subclass</param>
    /// <param name="initialSubscription">Called when the first handler is added, can throw</param>
    /// <param name="finalUnsubscription">Called when the last handler is removed, can throw</param>
    /// <param name="currentStatus">Called when a new handler is registered, can throw</param>
    public EventSourceSubscriptionManager(ILogger<EventSourceSubscriptionManager<T>> logger,
                                          Func<Task>                                   initialSubscription,
                                          Func<Task>                                   finalUnsubscription,
                                          Func<T?>                                     currentStatus)
    {
        ArgumentNullException.ThrowIfNull(logger, nameof(logger));
        ArgumentNullException.ThrowIfNull(initialSubscription, nameof(initialSubscription));
        ArgumentNullException.ThrowIfNull(finalUnsubscription, nameof(finalUnsubscription));
        ArgumentNullException.ThrowIfNull(currentStatus, nameof(currentStatus));

        logType                 = GetType().ToString();
        this.logger             = logger;
        this.initialSubscription = initialSubscription;
        this.finalUnsubscription = finalUnsubscription;
        this.currentStatus       = currentStatus;
    }

    /// <summary>
    /// Registers the given handler and sends it the current status, if any
    /// </summary>
    /// <param name="handler"></param>
    public async Task RegisterEventHandler(EventHandler<T> handler)
    {
        // Don't register the same event handler twice!
        if (EventExtensions.IsEventHandlerRegistered(EventTrigger, handler))
        {
            return;
        }

        // Checked before adding, since only the change from no handlers to one should subscribe
        // upstream.
        bool isFirst = EventTrigger is null;
        EventTrigger += handler;

        // Whenever we are enabling our first subscription, inform the implementation.
        if (isFirst)
        {
            // If this throws, the handler is removed again so a later registration retries.
            try
            {
                await initialSubscription();
            }
            catch
            {
                EventTrigger -= handler;
                throw;
            }
            logger.LogTrace($"{{ClassName}}.{{MethodName}}() Enabled event", GetType(), nameof(RegisterEventHandler));
        }

        logger.LogTrace($"{{ClassName}}.{{MethodName}}() Registered new event handler! Reference count = {{ReferenceCount}}", GetType(), nameof(RegisterEventHandler), EventTrigger?.GetInvocationList().Length);

        // If we have a cached value, send it to the new handler.
        T? status = currentStatus();
        if (status != null)
        {
            // Only a non-null status is replayed, and only to the new handler, not to existing
            // ones.
            handler?.Invoke(this, status);
        }
    }

    /// <summary>
    /// Unregisters the given handler
    /// </summary>
    /// <param name="handler"></param>
    public async Task UnregisterEventHandler(EventHandler<T> handler)
    {
        // With no handlers there is nothing to remove, and finalUnsubscription must not run again.
        if (EventTrigger == null)
        {
            return;
        }

        // Removing a handler that was never added leaves the list as it was; release still runs
        // only if the list becomes empty.
        EventTrigger -= handler;
        logger.LogTrace($"{{ClassName}}.{{MethodName}}() Removed EventHandler! Remaining reference count = {{ReferenceCount}}", logType, nameof(UnregisterEventHandler), EventTrigger?.GetInvocationList().Length);
        if (EventTrigger == null)
        {
            // Last one unsubscribed
            await finalUnsubscription();
            logger.LogTrace($"{{ClassName}}.{{MethodName}}() Disabled event", logType, nameof(UnregisterEventHandler));
        }
    }

    public void RegisterOptionalEventHandler(EventHandler<T> handler)
    {
        // Removing first keeps the same handler from being added twice.
        EventTriggerWeak -= handler;
        EventTriggerWeak += handler;
        logger.LogTrace($"{{ClassName}}.{{MethodName}}() Registered new weak event handler!", GetType(), nameof(RegisterOptionalEventHandler));
    }

    public void UnregisterOptionalEventHandler(EventHandler<T> handler)
    {
        EventTriggerWeak -= handler;
        logger.LogTrace($"{{ClassName}}.{{MethodName}}() Removed weak EventHandler!", logType, nameof(UnregisterOptionalEventHandler));
    }

    public bool IsEventRegistered()
    {
        return EventTrigger != null;
    }

    /// <summary>
    /// Subclasses should call this to update their current state
    /// </summary>
    /// <param name="newStatus"></param>
    public void SendEvent(T newStatus)
    {
        // Required handlers run before optional ones; a throwing handler stops the handlers after
        // it.
        EventTrigger?.Invoke(this, newStatus);
        EventTriggerWeak?.Invoke(this, newStatus);
    }
}
