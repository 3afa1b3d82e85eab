using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.EventSource.Base;

/// <summary>
/// A null ipfStrategy means not subscribed. A strategy exists only between a successful enable and
/// the next release.
/// </summary>
internal abstract class BaseIpfEventSource<T, TD>(
    ILoggerFactory loggerFactory,
    IIpfEventStrategyFactory ipfStrategyFactory,
    IpfEventConfiguration<TD> eventConfiguration) : BaseEventSourceV2<T>(loggerFactory) where T : AbstractSensorEvent
{
    private IpfEventStrategy ipfStrategy;

    protected override Task TryReleaseSubscriptions()
    {
        try
        {
            logger.LogTrace("{Type}.{ClassName}() {Action} from IPF event {EventName}...", GetType(), nameof(TryReleaseSubscriptions), ipfStrategy != null ? "Unsubscribing" : "Already unsubscribed", eventConfiguration.EventName);
            ipfStrategy?.Dispose();
            ipfStrategy = null;
        }
        catch (Exception e)
        {
            logger.LogError(e, "{Type}.{ClassName}() Unable to unsubscribe from IPF event {Event} - {Exception}", GetType(), nameof(TryReleaseSubscriptions), eventConfiguration.EventName, e);
        }
        finally
        {
            // Runs even when disposing the strategy throws, so subscribers always receive the
            // invalidated state after a release.
            InvalidateStateInternal();
        }

        return Task.CompletedTask;
    }

    protected override async Task TryEnableSubscriptions()
    {
        try
        {
            // Returning early means repeated enable calls keep a single strategy and callback.
            if (ipfStrategy != null)
            {
                logger.LogTrace("{Type}.{ClassName}() IPF event {Event} is already subscribed!", GetType(), nameof(TryEnableSubscriptions), eventConfiguration.EventName);
                return;
            }
            logger.LogTrace("{Type}.{ClassName}() Subscribing to IPF event {Event}...", GetType(), nameof(TryEnableSubscriptions), eventConfiguration.EventName);
            ipfStrategy = await ipfStrategyFactory.GetIpfEventStrategy(eventConfiguration, HandleEventInternal);
            logger.LogTrace("{Type}.{ClassName}() Registered to IPF event {Event}!", GetType(), nameof(TryEnableSubscriptions), eventConfiguration.EventName);
        }
        catch (Exception e)
        {
            // On failure ipfStrategy stays null, so the next enable call tries again.
            logger.LogError(e, "{Type}.{ClassName}() Unable to subscribe to IPF event {Event} - {Exception}", GetType(), nameof(TryEnableSubscriptions), eventConfiguration.EventName, e);
        }
    }

    private async Task HandleEventInternal(TD newData)
    {
        // The state change and its notification happen under one lock, so concurrent IPF callbacks
        // cannot interleave their updates.
        await stateLock.WaitAsync();
        try
        {
            if (await HandleEventWithLock(newData))
            {
                OnStateUpdated(CurrentStatus());
            }
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// Invalidate the state of this event source (preferably through calling the super class on this method)
    /// </summary>
    protected abstract void InvalidateState();
    /// <summary>
    /// Publishes every time. HandleEventInternal publishes only when HandleEventWithLock reports a
    /// change.
    /// </summary>
    private void InvalidateStateInternal()
    {
        InvalidateState();
        OnStateUpdated(CurrentStatus());
    }

    /// <summary>
    /// Takes the new TD event data and decides if the state has changed which requires to notify event hub subscribers.
    /// <p>
    /// If the state has changed return true. Return false if nothing needs to happen.
    /// </summary>
    /// <param name="newData">New TD data from the IPF Event</param>
    /// <returns>true if the state has changed and an event needs to be sent.</returns>
    protected abstract Task<bool> HandleEventWithLock(TD newData);
}
