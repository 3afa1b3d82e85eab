/*
 * Tracks the platform's remaining battery capacity, delivered by IPF callbacks, and turns changes
 * into BatteryPercentageEvent notifications. The base class routes the capacity-change event type
 * to HandleBatteryChange. Each callback converts the payload to uint under StateLock and sends an
 * event only when the value differs from the cached one. GetCurrentStatus returns the cached
 * value, or null before the first reading or after InvalidateState clears it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.EventSource.Ipf;

class BatteryPercentageEventSource : BaseIpfEventSource<BatteryPercentageEvent>
{
    /// <summary>
    /// Null means no reading since construction or since the last InvalidateState. Each new value
    /// is compared against this field, so a repeated value sends nothing.
    /// </summary>
    private uint? batteryPercentage;
    protected override EventType EventType => EventType.PlatformBatteryRemainingCapacityChanges;
    protected override Func<IpfData, CancellationToken, Task> EventCallback => HandleBatteryChange;
    protected override Func<CancellationToken, Task<BatteryPercentageEvent?>> CurrentStatusLambda => GetCurrentStatus;

    public BatteryPercentageEventSource(ILoggerFactory loggerFactory, IConnectionUtility connectionUtility) : base(loggerFactory, connectionUtility)
    {
    }

    protected override void InvalidateState ()
    {
        if (batteryPercentage != null)
            batteryPercentage = null;
    }

    public Task<BatteryPercentageEvent?> GetCurrentStatus(CancellationToken stoppingToken = default)
    {
        // Reads the cache without taking StateLock. A null field yields a completed task carrying
        // null rather than an event.
        return Task.FromResult(batteryPercentage != null ? new BatteryPercentageEvent(batteryPercentage) : null);
    }

    private async Task HandleBatteryChange(IpfData? dataPtr, CancellationToken stoppingToken) {
        // If stoppingToken cancels this wait, the exception leaves before the try, so no Release
        // runs for a lock that was never taken.
        await StateLock.WaitAsync(stoppingToken);
        try {
            logger.LogTrace($"{nameof(BatteryPercentageEventSource)}.{nameof(HandleBatteryChange)}({dataPtr}) Started...");

            // Any exception from this conversion is caught below and leaves the cached value
            // unchanged.
            var newBatteryPercentage = (uint) dataPtr.ToBaseType();
            logger.LogTrace($"{nameof(BatteryPercentageEventSource)}.{nameof(HandleBatteryChange)}() Got new battery percentage as {newBatteryPercentage}");
            
            // E.g. cached 80 and new 80 sends nothing, while cached null and new 80 stores 80 and
            // sends one event.
            if (batteryPercentage != newBatteryPercentage) {
                batteryPercentage = newBatteryPercentage;
                SendEvent(new BatteryPercentageEvent(newBatteryPercentage));
            }
        }
        catch (Exception ex)
        {
            logger.LogError($"{nameof(BatteryPercentageEventSource)}.{nameof(HandleBatteryChange)}() Error handling battery percentage change event! Not updating status... Exception: {ex}");
        }
        finally
        {
            StateLock.Release();
        }
    }
}
