using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.EventSource.Ipf;

/// <summary>
/// Receives updates from the IPF screen state events.
/// </summary>
internal class ScreenStateChangeEventSource : BaseIpfEventSource<ScreenStateEvent>
{
    /// <inheritdoc />
    protected override EventType EventType => EventType.ScreenState;

    /// <inheritdoc />
    protected override Func<IpfData, CancellationToken, Task> EventCallback => HandleScreenState;

    /// <inheritdoc />
    protected override Func<CancellationToken, Task<ScreenStateEvent>> CurrentStatusLambda => GetCurrentStatus;

    /// <summary>
    /// Our current screen state.
    /// </summary>
    private ScreenState? currentScreenState;

    /// <summary>
    /// Constructor for ScreenStateChangeEventSource
    /// </summary>
    /// <param name="loggerFactory">The ILoggerFactory to use</param>
    /// <param name="connectionUtility">IConnectionUtility class to wait for ipf service availability</param>
    public ScreenStateChangeEventSource(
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
    /// Returns the current status of the screen state.
    /// </summary>
    /// <param name="stoppingToken">CancellationToke</param>
    /// <returns>ScreenState</returns>
    public Task<ScreenStateEvent?> GetCurrentStatus(CancellationToken stoppingToken = default)
    {
        // Stays null until the first screen event, because InvalidateState does not reset it.
        if (currentScreenState != null)
        {
            return Task.FromResult(new ScreenStateEvent(currentScreenState.Value));
        }

        return Task.FromResult<ScreenStateEvent?>(null);
    }

    /// <summary>
    /// Handles screen state updates and publishes screen state changed.
    /// </summary>
    /// <param name="dataPtr">IPF Data pointer</param>
    /// <returns>Task to await</returns>
    private async Task HandleScreenState(IpfData dataPtr, CancellationToken stoppingToken)
    {
        // The lock is taken before the try; a cancelled wait throws without releasing a lock it
        // never held.
        await StateLock.WaitAsync(stoppingToken);
        try
        {
            logger.LogTrace(
                $"{nameof(ScreenStateChangeEventSource)}.{nameof(HandleScreenState)}({dataPtr}) Started...");

            // Unknown values throw ArgumentException and are only logged as warnings, so
            // currentScreenState keeps its last valid value.
            var newState = IpfDataConverter.DecodeIpfUnsignedAsScreenState(dataPtr);
            // A repeated screen state is not published again; the first decoded state always is.
            if (currentScreenState != newState)
            {
                // Publish all updates:
                currentScreenState = newState;
                SendEvent(new ScreenStateEvent(newState));
            }
        }
        catch (ArgumentException)
        {
            logger.LogWarning(
                $"{nameof(ScreenStateChangeEventSource)}.{nameof(HandleScreenState)}() " +
                $"Got unexpected data from IPF: {dataPtr}! " +
                "Not updating screen state...");
        }
        catch (Exception exception)
        {
            logger.LogError(
                $"{nameof(ScreenStateChangeEventSource)}.{nameof(HandleScreenState)}() " +
                "Error handling screen state update! " +
                $"Not updating screen state... Exception: {exception}");
        }
        finally
        {
            StateLock.Release();
        }
    }
}
