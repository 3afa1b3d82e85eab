using Intel.Cst.Core.Bus;
using Intel.Cst.Core.Conf;
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.EventSource.Ipf;

/// <summary>
/// Receives updates from the IPF human sensing proximity.
/// </summary>
/// <remarks>
/// This event source is special in that it has a rate limiter, to prevent flooding
/// the platform with proximity updates.
/// </remarks>
internal class ProximityChangeEventSource : BaseIpfEventSource<ProximityChangeEvent>
{
    /// <inheritdoc />
    protected override EventType EventType => EventType.SensorProximity;

    /// <inheritdoc />
    protected override Func<IpfData, CancellationToken, Task> EventCallback => HandleProximityChange;

    /// <inheritdoc />
    protected override Func<CancellationToken, Task<ProximityChangeEvent>> CurrentStatusLambda => GetCurrentStatus;

    /// <summary>
    /// Our current proximity.
    /// </summary>
    private uint? currentProximity;

    /// <summary>
    /// Callback container for our runner objects
    /// </summary>
    private CallbackContainer runner = new();

    /// <summary>
    /// The app's current configuration.
    /// </summary>
    private readonly IConfigProvider<AppOptions> options;

    /// <summary>
    /// Our cooldown timer.
    /// </summary>
    private readonly IClockTimer proximityCooldownTimer;

    /// <summary>
    /// Holds our dataPtr if there is an event during our cooldown timer (used for throttling).
    /// </summary>
    private IpfData? dataPtrHold;

    /// <summary>
    /// Holds our stoppingToken if there is an event during our cooldown timer (used for throttling).
    /// </summary>
    private CancellationToken stoppingTokenHold;

    /// <summary>
    /// Used to listen for options changes.
    /// </summary>
    private ISubscription<AppOptions>? optionsMonitor;

    /// <summary>
    /// Proximity cooldown time in ms.
    /// </summary>
    private int proximityCooldownTime;

    /// <summary>
    /// Constructor for ProximityChangeEventSource
    /// </summary>
    /// <param name="loggerFactory">The logger factory to use</param>
    /// <param name="clockTimerFactory">The IClockTimerFactory to create IClockTimers from</param>
    /// <param name="connectionUtility">IConnectionUtility to wait for Ipf Proximity to become available</param>
    /// <param name="options">The app's configuration</param>
    public ProximityChangeEventSource(
        ILoggerFactory loggerFactory,
        IClockTimerFactory clockTimerFactory,
        IConnectionUtility connectionUtility,
        IConfigProvider<AppOptions> options) :
        base(loggerFactory, connectionUtility)
    {
        // The cooldown starts at 0, meaning no throttling, until the first options change sets
        // proximityCooldownTime.
        this.options = options;
        optionsMonitor = this.options.GetChangeListener();

        runner.AddCallback<AppOptions>(optionsMonitor.Reader, HandleOptionsChange);

        // Each time the cooldown expires, any reading held back during it is handled.
        proximityCooldownTimer =
            clockTimerFactory.CreateClockTimer("ApplicationFeature", "ProximityCooldownTimer",
                OnProximityCooldownTimerExpired);
    }

    /// <inheritdoc />
    protected override void InvalidateState()
    {
        // Invalidation keeps "never seen" as null but turns a known proximity into 0, so a status
        // query still returns a value.
        if (currentProximity != null)
        {
            currentProximity = 0U;
        }
    }

    public Task<ProximityChangeEvent?> GetCurrentStatus(CancellationToken stoppingToken = default)
    {
        if (currentProximity != null)
        {
            return Task.FromResult(new ProximityChangeEvent(currentProximity.Value));
        }

        return Task.FromResult<ProximityChangeEvent?>(null);
    }

    /// <summary>
    /// While the cooldown runs, only the latest reading is kept; earlier readings in the same
    /// window are overwritten and never sent.
    /// </summary>
    private async Task HandleProximityChange(IpfData dataPtr, CancellationToken stoppingToken)
    {
        // Wrap timer handling in a try/catch so we don't accidentally blow out the callback
        try
        {
            if (proximityCooldownTimer.Completed)
            {
                // Every reading is sent, even if it equals the current proximity; only the
                // cooldown limits the rate.
                await HandleProximityChangeInternal(dataPtr, stoppingToken);

                // If a proximity cooldown is configured, start the timer
                if (proximityCooldownTime != 0)
                {
                    await proximityCooldownTimer.Start(proximityCooldownTime);
                }
            }
            else
            {
                // If the proximity cooldown is active, save the new data to process when the cooldown expires.
                dataPtrHold = dataPtr;
                stoppingTokenHold = stoppingToken;
            }
        }
        catch (Exception exc)
        {
            logger.LogError(
                $"{nameof(ProximityChangeEventSource)}.{nameof(HandleProximityChange)}() " +
                $"Error while handling proximity distance update: {exc}!");
        }
    }

    /// <summary>
    /// The timer is restarted only when a held reading was sent, so a quiet window lets the timer
    /// finish and the next reading goes out at once.
    /// </summary>
    private async Task OnProximityCooldownTimerExpired()
    {
        try
        {
            // If there is new data waiting for us, process it
            if (dataPtrHold != null)
            {
                // The cancellation token was stored together with the reading, so this uses the
                // token of the held event.
                await HandleProximityChangeInternal(dataPtrHold, stoppingTokenHold);

                // If a proximity cooldown is configured, start the timer
                if (proximityCooldownTime != 0)
                {
                    await proximityCooldownTimer.Start(proximityCooldownTime);
                }

                // Cleared only after sending and restarting the timer; if either throws, the
                // reading stays held and is retried on the next expiry.
                dataPtrHold = null;
            }
        }
        catch (Exception exc)
        {
            logger.LogError(
                $"{nameof(ProximityChangeEventSource)}.{nameof(OnProximityCooldownTimerExpired)}() " +
                $"Error while handling proximity distance update: {exc}!");
        }
    }

    private Task HandleProximityChangeInternal(IpfData dataPtr, CancellationToken stoppingToken)
    {
        try
        {
            // A value that cannot be cast to uint is logged and dropped, and currentProximity
            // keeps its old value.
            var newProximity = (uint)dataPtr.ToBaseType();
            currentProximity = newProximity;
            SendEvent(new ProximityChangeEvent(newProximity));
        }
        catch (Exception)
        {
            logger.LogWarning(
                $"{nameof(ProximityChangeEventSource)}.{nameof(HandleProximityChangeInternal)}() " +
                $"Got unexpected data from IPF: {dataPtr}! Not updating proximity...");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Handles options changes and updates the proximity cooldown time.
    /// </summary>
    private async Task HandleOptionsChange(AppOptions newOptions)
    {
        // Options changes run under the base state lock, so they do not overlap other locked
        // handling in this source.
        await StateLock.WaitAsync();
        try
        {
            logger.LogTrace($"{nameof(ProximityChangeEventSource)}.{nameof(HandleOptionsChange)}() " +
                            $"An options change event was detected.");

            // Read from the provider again rather than from newOptions. A new value of 0 turns
            // throttling off from the next reading on.
            proximityCooldownTime = options.GetConfig().ProximityCooldownTime;

            // A running cooldown is cut short so the new length applies at once; any held reading
            // is sent now, and the timer may restart with the new length.
            if (!proximityCooldownTimer.Completed)
            {
                await proximityCooldownTimer.Cancel();

                // Simulate a timer expiration
                await OnProximityCooldownTimerExpired();
            }
        }
        catch (Exception exc)
        {
            logger.LogError(
                $"{nameof(ProximityChangeEventSource)}.{nameof(HandleOptionsChange)}() " +
                $"Error handling options change: {exc}!");
        }
        finally
        {
            StateLock.Release();
        }
    }

    protected override void Dispose(bool disposing)
    {
        logger.LogTrace($"{nameof(ProximityChangeEventSource)}.{nameof(Dispose)}() Disposed!");

        // The base is disposed first, then the options subscription and callback runner, so option
        // callbacks stop after the source itself.
        base.Dispose(disposing);

        optionsMonitor?.Dispose();
        optionsMonitor = null;

        runner?.Dispose();
        runner = null!;
    }
}
