using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Intel.Ipf.CoreLib;
using Intel.Cst.Core.Util;
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;

namespace Intel.Cst.Core.EventSource.Ipf;

/// <summary>
/// The BiometricSensorStatusEventSource class is responsible for handling IPF events and sending 
/// sensor status updates using connections to Biometric Sensor
/// </summary>
internal class BiometricSensorStatusEventSource : BaseIpfEventSource<BiometricPresenceSensorStatusChangeEvent>
{
    /// <summary>
    /// Null means no status has been received yet. GetCurrentStatus then returns null, and
    /// InvalidateState leaves it null.
    /// </summary>
    private BiometricPresenceSensorStatus? sensorStatus;
    protected override EventType EventType => EventType.BIOMETRIC_PRESENCE_SENSOR_STATUS_CHANGE;
    protected override Func<IpfData, CancellationToken, Task>? EventCallback => HandleSensorStatusChange;

    protected override Func<CancellationToken, Task<BiometricPresenceSensorStatusChangeEvent>> CurrentStatusLambda => GetCurrentStatus;


    /// <summary>
    /// Initializes a new instance of the BiometricSensorStatusEventSource class with required logger factory 
    /// and connection utility dependencies.
    /// </summary>
    /// <param name="loggerFactory">A factory for creating logger instances used by this event source.</param>
    /// <param name="connectionUtility">Provides utility functions for managing the connections used by this event source.</param>
    public BiometricSensorStatusEventSource(ILoggerFactory loggerFactory, IConnectionUtility connectionUtility) : base(loggerFactory, connectionUtility)
    {
    }

    /// <summary>
    /// Invalidates the current sensor status, setting it to SENSOR_STATE_ERROR if it has been set previously
    /// </summary>
    protected override void InvalidateState()
    {
        // Only a status already received is downgraded to error, so invalidating before the first
        // event does not invent one. No event is sent here.
        if (sensorStatus != null)
        {
            sensorStatus = BiometricPresenceSensorStatus.SENSOR_STATE_ERROR;
        }
    }
    /// <summary>
    /// Retrieves the current status of the biometric presence sensor
    /// </summary>
    /// <param name="stoppingToken">A cancellation token to monitor for task cancellation requests.</param>
    /// <returns>A Task containing the current status of the biometric presence sensor if available, 
    /// or null otherwise</returns>
    public Task<BiometricPresenceSensorStatusChangeEvent> GetCurrentStatus(CancellationToken stoppingToken = default)
    {
        if (sensorStatus != null)
        {
            return Task.FromResult(new BiometricPresenceSensorStatusChangeEvent(sensorStatus.Value)!);
        }

        return Task.FromResult<BiometricPresenceSensorStatusChangeEvent>(null);

    }

    private async Task HandleSensorStatusChange(IpfData dataPtr, CancellationToken stoppingToken)
    {
        // The wait stays outside the try. If cancellation makes it throw, the finally block never
        // releases a lock that was not taken.
        await StateLock.WaitAsync(stoppingToken);
        try
        {
            logger.LogTrace($"{nameof(BiometricSensorStatusEventSource)}.{nameof(HandleSensorStatusChange)}({dataPtr}) Started...");

            var tmpSensorStatusFromLibEvent = BiometricPresenceSensorStatus.SENSOR_STATE_ERROR; //If received wrong data assume error
            var statusDataAsUint = (uint)dataPtr.ToBaseType();
            // Any value with no BiometricPresenceSensorStatus member is treated as
            // SENSOR_STATE_ERROR rather than cast.
            if (Enum.IsDefined(typeof(BiometricPresenceSensorStatus), statusDataAsUint))
            {
                tmpSensorStatusFromLibEvent = (BiometricPresenceSensorStatus)statusDataAsUint;
            }
            else
            {
                logger.LogWarning("BiometricSensorStatusEventSource.HandleSensorStatusChange() Got out of range sensor status, assuming error!");
            }
            // Repeated identical statuses are dropped. The first event is always sent because a
            // null status differs from every value.
            if (sensorStatus != tmpSensorStatusFromLibEvent)
            {
                sensorStatus = tmpSensorStatusFromLibEvent;
                SendEvent(new BiometricPresenceSensorStatusChangeEvent(tmpSensorStatusFromLibEvent));
            }
        }
        catch (Exception e)
        {
            // A failure leaves the previous status and sends nothing. The finally block still
            // releases the lock.
            logger.LogError($"{nameof(BiometricSensorStatusEventSource)}.{nameof(HandleSensorStatusChange)}() Error handling sensor status event! Not updating status... Exception: {e}");
        }
        finally
        {
            StateLock.Release();
        }
    }
}
