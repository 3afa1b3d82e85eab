/*
 * Republishes whether an external monitor is connected, but holds back changes while the system is
 * in connected standby. Monitor events from the inner source update the cached `connected` value
 * and are forwarded only when the value differs and the system is not in standby. Standby events
 * toggle `inStandby`. On leaving standby the code queries the monitor state over IPF and sends an
 * event if it differs from the cache, catching up on anything dropped meanwhile. Both handlers
 * serialize on StateLock.
 */
using Microsoft.Extensions.Logging;
using Intel.Cst.Core.Bus;
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;

namespace Intel.Cst.Core.EventSource.Composite;

class ExternalMonitorEventSource : BaseEventSource<ExternalMonitorEvent>
{
    private readonly IEventSource<ConnectedStandbyEvent> connectedStandbyEventSource;
    private readonly IEventSource<ExternalMonitorEvent> externalMonitorEventSource;
    private readonly IConnectionUtility connectionUtility;

    /// <summary>
    /// Null until the first monitor state is accepted; GetCurrentStatus returns a null event while
    /// it stays null.
    /// </summary>
    private bool? connected = null;
    /// <summary>
    /// While true, incoming monitor events are discarded rather than cached, so the state must be
    /// re-queried on exit.
    /// </summary>
    private bool inStandby = false;

    protected override Func<CancellationToken, Task<ExternalMonitorEvent?>> CurrentStatusLambda => GetCurrentStatus;

    public ExternalMonitorEventSource(ILoggerFactory loggerFactory, IConnectionUtility connectionUtility,
            IEventSource<ConnectedStandbyEvent> connectedStandbyEventSource,
            IEventSource<ExternalMonitorEvent> externalMonitorEventSource) :
        base(loggerFactory)
    {
        this.connectedStandbyEventSource = connectedStandbyEventSource;
        this.externalMonitorEventSource = externalMonitorEventSource;
        this.connectionUtility = connectionUtility;
    }

    /// <summary>
    /// Reads the cached value without taking StateLock.
    /// </summary>
    public Task<ExternalMonitorEvent?> GetCurrentStatus(CancellationToken stoppingToken = default)
    {
        if (connected.HasValue)
        {
            return Task.FromResult<ExternalMonitorEvent?>(new ExternalMonitorEvent(connected.Value));
        }

        return Task.FromResult<ExternalMonitorEvent?>(null);
    }

    /// <summary>
    /// An exception escaping an async void handler cannot be observed by the event's raiser, so
    /// everything is caught and logged here.
    /// </summary>
    private async void HandleExternalMonitor(object? sender, ExternalMonitorEvent externalMonitorEvent)
    {
        try
        {
            await HandleMonitorInternal(externalMonitorEvent);
        }
        catch (Exception e)
        {
            logger.LogError($"{nameof(ExternalMonitorEventSource)}.{nameof(HandleExternalMonitor)}() Failed to handle external monitor event: {e}");
        }
    }

    private async Task HandleMonitorInternal(ExternalMonitorEvent externalMonitorEvent)
    {
        await StateLock.WaitAsync();

        try
        {
            // With `connected` still null, any boolean compares unequal, so the first event seen
            // outside standby is always published.
            if (connected != externalMonitorEvent.hasExternalMonitor)
            {
                // Example: cached false, event true arrives during standby; the cache stays false
                // and nothing is sent until the standby exit re-check.
                if (!inStandby)
                {
                    logger.LogTrace($"{nameof(ExternalMonitorEventSource)}.{nameof(HandleExternalMonitor)}() " +
                        $"Monitor status changed, sending new status {externalMonitorEvent.hasExternalMonitor}.");
                    connected = externalMonitorEvent.hasExternalMonitor;
                    SendEvent(new ExternalMonitorEvent(externalMonitorEvent.hasExternalMonitor));
                }
            }
        }
        catch (Exception e)
        {
            logger.LogError($"{nameof(ExternalMonitorEventSource)}.{nameof(HandleExternalMonitor)}() Error while handling external monitor change: {e}");
        }
        finally
        {
            StateLock.Release();
        }
    }

    private async Task<bool> IsMonitorConnected()
    {
        var ipfResponse = await connectionUtility.ExecuteCommand("execute-primitive IETM GET_IS_EXTERNAL_MONITOR_CONNECTED",
            null, IpfData.From(uint.MaxValue).SetType(IpfDataType.UnsignedLong), 5u);

        // Any non-Success code throws instead of returning a guessed value, so callers never cache
        // an unknown state.
        if (ipfResponse.Item2 != ReturnCode.Success)
        {
            throw new IpfException($"Failed to get external monitor status! IPF Error: {ipfResponse.Item2}");
        }

        return IpfDataConverter.DecodeIpfUnsignedAsBoolean(ipfResponse.Item1);
    }

    private async void HandleConnectedStandby(object? sender, ConnectedStandbyEvent connectedStandbyEvent)
    {
        try
        {
            await HandleConnectedStandbyInternal(connectedStandbyEvent);
        }
        catch (Exception e)
        {
            logger.LogError($"{nameof(ExternalMonitorEventSource)}.{nameof(HandleConnectedStandby)}() Failed to handle connected standby event, not updating monitor status: {e}");
        }
    }

    private async Task HandleConnectedStandbyInternal(ConnectedStandbyEvent connectedStandbyEvent)
    {
        await StateLock.WaitAsync();
        try
        {
            // Repeated standby events with the same value are ignored.
            if (inStandby != connectedStandbyEvent.enteredConnectedStandby)
            {
                inStandby = connectedStandbyEvent.enteredConnectedStandby;
                logger.LogTrace($"{nameof(ExternalMonitorEventSource)}.{nameof(HandleConnectedStandby)}() " +
                                $"{(inStandby ? $"Entered" : $"Exited")} CS.");
                if (!inStandby)
                {
                    // If this query throws, `inStandby` is already false but `connected` is
                    // unchanged; the exception passes through finally and is logged by
                    // HandleConnectedStandby.
                    var monitorConnected = await IsMonitorConnected();
                    if (connected != monitorConnected)
                    {
                        logger.LogTrace($"{nameof(ExternalMonitorEventSource)}.{nameof(HandleConnectedStandby)}() " +
                                        $"Monitor status changed while in CS, sending new status {monitorConnected}.");
                        connected = monitorConnected;
                        SendEvent(new ExternalMonitorEvent(monitorConnected));
                    }
                }
            }
        }
        finally
        {
            StateLock.Release();
        }
    }

    protected override async Task RegisterCallbacks(CallbackContainer newCallbackContainer)
    {

        await externalMonitorEventSource.RegisterEventHandler(HandleExternalMonitor);
        await connectedStandbyEventSource.RegisterEventHandler(HandleConnectedStandby);

    }

    /// <summary>
    /// Unregistration is not awaited; each returned task is passed to ReportTaskFault with the
    /// logger and context strings.
    /// </summary>
    protected override void ReleaseCallbacks()
    {

        externalMonitorEventSource.UnregisterEventHandler(HandleExternalMonitor).ReportTaskFault(
            logger,
            $"{nameof(ExternalMonitorEventSource)}.{nameof(ReleaseCallbacks)}()",
            "Unregistering external monitor event failed!");

        connectedStandbyEventSource.UnregisterEventHandler(HandleConnectedStandby).ReportTaskFault(
            logger,
            $"{nameof(ExternalMonitorEventSource)}.{nameof(ReleaseCallbacks)}()",
            "Unregistering connected standby event failed!");

    }
}
