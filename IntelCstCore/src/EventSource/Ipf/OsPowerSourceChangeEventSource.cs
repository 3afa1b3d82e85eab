using Intel.Cst.Core.Bus;
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;

using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.EventSource.Ipf;

/// <summary>
/// Receives updates from the IPF human sensing powerState.
/// </summary>
internal class OsPowerSourceChangeEventSource : BaseIpfEventSource<OsPowerSourceChangeEvent>
{
    /// <summary>
    /// Our current power state.
    /// </summary>
    private OsPowerSourceChangeEvent.PowerSource? powerState;

    /// <inheritdoc />
    protected override EventType EventType => EventType.PlatformPowerSource;

    /// <inheritdoc />
    protected override Func<IpfData, CancellationToken, Task> EventCallback => HandlePowerStateChange;

    /// <inheritdoc />
    protected override Func<CancellationToken, Task<OsPowerSourceChangeEvent>> CurrentStatusLambda => GetCurrentStatus;

    /// <summary>
    /// Semaphore to control when certain events can be handled.
    /// It is quite possible for us to receive events in order:
    /// AcIn, AcOut and handle them out of order.
    /// For this reason we lock access to the power state until
    /// we have completed the first phase of our processing, which then
    /// enables handling new events.
    /// </summary>
    private readonly SemaphoreSlim powerStateUpdateLock = new(1, 1);

    /// <summary>
    /// New instance of the OsPowerSource Event Source
    /// </summary>
    /// <param name="loggerFactory">ILoggerFactory to use</param>
    /// <param name="connectionUtility">IConnectionUtility to wait for ipf service availability</param>
    public OsPowerSourceChangeEventSource(
        ILoggerFactory loggerFactory,
        IConnectionUtility connectionUtility) :
        base(
            loggerFactory,
            connectionUtility
        )
    {
    }

    /// <inheritdoc />
    protected override void InvalidateState()
    {
        // Null means no power source has been seen yet, so GetCurrentStatus returns null instead
        // of a stale value.
        powerState = null;
    }

    /// <summary>
    /// Returns the current status of the power state.
    /// </summary>
    /// <param name="stoppingToken">CancellationToke</param>
    /// <returns>PowerState</returns>
    public Task<OsPowerSourceChangeEvent?> GetCurrentStatus(CancellationToken stoppingToken = default)
    {
        // Until the first event arrives, or after invalidation, there is no power state to report
        // and callers get null.
        if (powerState.HasValue)
        {
            return Task.FromResult(new OsPowerSourceChangeEvent(powerState.Value));
        }

        return Task.FromResult<OsPowerSourceChangeEvent?>(null);
    }

    /// <summary>
    /// Handles power state updates and publishes new power state on state change.
    /// </summary>
    /// <param name="dataPtr">IPF Data pointer</param>
    /// <returns>Task to await</returns>
    private async Task HandlePowerStateChange(IpfData dataPtr, CancellationToken stoppingToken)
    {
        logger.LogTrace(
            $"{nameof(OsPowerSourceChangeEventSource)}.{nameof(HandlePowerStateChange)}({dataPtr}) started.");

        // Ensure power state is in a consistent state to handle new updates.
        await powerStateUpdateLock.WaitAsync(stoppingToken);
        // The lock is taken before the try, so a cancelled wait throws without reaching Release
        // and the count stays correct.
        try
        {
            // A value that cannot be cast lands in the catch below and leaves powerState
            // unchanged.
            var newState = (OsPowerSourceChangeEvent.PowerSource)dataPtr.ToBaseType();
            // Comparing nullable against the new value means the first reading after null always
            // counts as a change and is published.
            if (powerState != newState)
            {
                // Publish all updates:
                powerState = newState;
                // The state is stored before sending, so a status query made while the event is
                // handled already sees the new value.
                SendEvent(new OsPowerSourceChangeEvent(newState));

                logger.LogTrace(
                    $"{nameof(OsPowerSourceChangeEventSource)}.{nameof(HandlePowerStateChange)}() " +
                    $"New power state received = {powerState}.");
            }
        }
        catch (Exception exc)
        {
            logger.LogError(
                $"{nameof(OsPowerSourceChangeEventSource)}.{nameof(HandlePowerStateChange)}() " +
                $"Error handling power source change: {exc}");
        }
        finally
        {
            // Always released, even when decoding or sending throws, otherwise every later power
            // event would block forever.
            powerStateUpdateLock.Release();
        }
    }
}
