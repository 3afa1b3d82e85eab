using Intel.Cst.Core.Bus;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;

namespace Intel.Cst.Core.EventSource.Base;

/// <summary>
/// This is a base class that handles the common pattern in IPF for a sensor / event that is subscribed
/// to IPF's event stream. It includes identifying the IPF event type and a callback.
/// </summary>
/// <typeparam name="T"></typeparam>
internal abstract class BaseIpfEventSource<T> : BaseEventSource<T> where T : AbstractSensorEvent
{
    private readonly IConnectionUtility connectionUtility;
    private          IEventStream?      ipfStream = null;

    /// <summary>
    /// Base class for sensors based on IPF event streams
    /// </summary>
    /// <param name="loggerFactory"></param>
    /// <param name="connectionUtility"></param>
    protected BaseIpfEventSource(ILoggerFactory loggerFactory, IConnectionUtility connectionUtility) : base(loggerFactory)
    {
        this.connectionUtility = connectionUtility;
    }

    protected override async Task RegisterCallbacks(CallbackContainer newCallbackContainer)
    {
        logger.LogTrace($"{GetType()}.{nameof(RegisterCallbacks)}() Subscribing to IPF event {EventType}...");
        try
        {
            // Stored so ReleaseCallbacks can dispose it; it stays null if subscribing fails.
            ipfStream = await connectionUtility.RegisterForEvents(EventType, GetType().Name);
            newCallbackContainer.AddCallback(ipfStream.Reader(), EventCallback);
        }
        catch (UnauthorizedAccessException e)
        {
            // Failures are logged and not rethrown, so registration completes with no stream and
            // no events.
            logger.LogError($"{GetType()}.{nameof(RegisterCallbacks)}() IPF-CST connection not available {e}.");
        }
        catch (Exception e)
        {
            logger.LogError($"{GetType()}.{nameof(RegisterCallbacks)}() Unable to subscribe to IPF event {EventType} - {e}");
        }
    }

    protected override void ReleaseCallbacks()
    {
        logger.LogTrace($"{GetType()}.{nameof(ReleaseCallbacks)}() Unsubscribing from IPF event {EventType}...");
        try
        {
            // Disposing the stream ends the reader handed to the callback container.
            ipfStream?.Dispose();
        }
        finally
        {
            // Cleared and invalidated in finally so a failing Dispose still leaves no stale stream
            // or cached state.
            ipfStream = null;
            InvalidateState();
        }
    }

    protected abstract EventType                                                     EventType     { get; }
    protected abstract Func<IpfData, CancellationToken, Task> EventCallback { get; }

    /// <summary>
    /// Override to drop cached values that would be stale once the stream is released.
    /// </summary>
    protected virtual void InvalidateState()
    {
    }
}
