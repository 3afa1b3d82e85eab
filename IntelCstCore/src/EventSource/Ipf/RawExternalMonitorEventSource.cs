using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.EventSource.Ipf;

/// <summary>
/// Receives updates from the IPF external monitor connect & disconnects.
/// </summary>
/// <remarks>
/// This source does _NOT_ debounce / delay the monitor updates at all!
/// </remarks>
internal class RawExternalMonitorEventSource : BaseIpfEventSource<ExternalMonitorEvent>
{
    /// <inheritdoc />
    protected override EventType EventType => EventType.MonitorState;

    /// <inheritdoc />
    protected override Func<IpfData, CancellationToken, Task> EventCallback => HandleExternalMonitor;

    /// <inheritdoc />
    protected override Func<CancellationToken, Task<ExternalMonitorEvent>> CurrentStatusLambda => GetCurrentStatus;

    /// <summary>
    /// Our current external monitor connected state.
    /// </summary>
    private bool? externalMonitorConnected;

    /// <summary>
    /// Constructor for RawExternalMonitorEventSource
    /// </summary>
    /// <param name="loggerFactory">The ILoggerFactory to use</param>
    /// <param name="connectionUtility">IConnectionUtility class to wait for ipf service availability</param>
    public RawExternalMonitorEventSource(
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
        // We don't actually have an unknown state for this event source
        // Nothing to do.
    }

    /// <summary>
    /// Returns the current status of the external monitor.
    /// </summary>
    /// <param name="stoppingToken">CancellationToke</param>
    /// <returns>ExternalMonitorEvent</returns>
    public Task<ExternalMonitorEvent?> GetCurrentStatus(CancellationToken stoppingToken = default)
    {
        // Null until the first monitor event; invalidation never clears it, so the last known
        // state keeps being reported.
        if (externalMonitorConnected != null)
        {
            return Task.FromResult(new ExternalMonitorEvent(externalMonitorConnected.Value));
        }

        return Task.FromResult<ExternalMonitorEvent?>(null);
    }

    /// <summary>
    /// Handles external monitor updates and publishes xternal monitor state changed.
    /// </summary>
    /// <param name="dataPtr">IPF Data pointer</param>
    /// <returns>Task to await</returns>
    private async Task HandleExternalMonitor(IpfData dataPtr, CancellationToken stoppingToken)
    {
        // The wait happens before the try, so a cancelled wait never reaches Release.
        await StateLock.WaitAsync(stoppingToken);
        try
        {
            logger.LogTrace(
                $"{nameof(RawExternalMonitorEventSource)}.{nameof(HandleExternalMonitor)}({dataPtr}) Started...");

            // Data that cannot be decoded throws ArgumentException, which is logged as a warning
            // and leaves the state unchanged.
            var newConnectedState = IpfDataConverter.DecodeIpfUnsignedAsBoolean(dataPtr);
            // The first decoded value always differs from null and is published; after that, only
            // actual connect or disconnect changes are sent.
            if (externalMonitorConnected != newConnectedState)
            {
                // Publish all updates:
                externalMonitorConnected = newConnectedState;
                SendEvent(new ExternalMonitorEvent(newConnectedState));
            }
        }
        catch (ArgumentException)
        {
            logger.LogWarning(
                $"{nameof(RawExternalMonitorEventSource)}.{nameof(HandleExternalMonitor)}() " +
                $"Got unexpected data from IPF: {dataPtr}! " +
                "Not updating external monitor status...");
        }
        catch (Exception exception)
        {
            logger.LogError(
                $"{nameof(RawExternalMonitorEventSource)}.{nameof(HandleExternalMonitor)}() " +
                "Error handling external monitor update! " +
                $"Not updating external monitor status... Exception: {exception}");
        }
        finally
        {
            // Released on every path so later monitor events are not blocked.
            StateLock.Release();
        }
    }
}
