/*
 * Merges three inputs into one HumanPresenceEvent: the biometric sensor type with its attention
 * capability, HID (OS) presence, and internal sensor presence with face recognition. Each handler
 * updates its own part of the state under stateLock and publishes CurrentStatus only when that
 * part changes. CurrentStatus masks the internal sensor reading as Invalid when no valid sensor
 * type is known. It does the same when a non-vision sensor without attention capability reports
 * Disengaged. InvalidateData resets all state at construction and on release.
 */
using Microsoft.Extensions.Logging;
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.Util;
using Intel.Cst.Core.SensorEvent;

namespace Intel.Cst.Core.EventSource.Composite;

class HumanPresenceEventSource : BaseEventSourceV2<HumanPresenceEvent>
{

    private readonly IEventSource<BiometricPresenceSensorChangeEvent> biometricSensorChangeEventSource;
    private readonly IEventSource<HidPresenceEvent> hidPresenceEventSource;
    private readonly IEventSource<SensorUserPresenceEvent> sensorUserPresenceEventSource;

    private BiometricPresenceSensor biometricPresenceSensorType = BiometricPresenceSensor.Invalid;
    private bool attentionCapable = false;
    private bool faceRecognized = false;
    /// <summary>
    /// Always holds both the HID and InternalSensor keys, written by InvalidateData from the
    /// constructor, so the indexer reads in CurrentStatus and the handlers find them.
    /// </summary>
    private readonly IDictionary<HumanPresenceEvent.Sensor, HumanPresenceEvent.PresenceLevel> snapshot =
        new Dictionary<HumanPresenceEvent.Sensor, HumanPresenceEvent.PresenceLevel>();

    public HumanPresenceEventSource(
        ILoggerFactory loggerFactory,
        IEventSource<BiometricPresenceSensorChangeEvent> biometricSensorChangeEventSource,
        IEventSource<HidPresenceEvent> hidPresenceEventSource,
        IEventSource<SensorUserPresenceEvent> sensorUserPresenceEventSource) :
            base(loggerFactory)
    {
        this.biometricSensorChangeEventSource = biometricSensorChangeEventSource;
        this.hidPresenceEventSource = hidPresenceEventSource;
        this.sensorUserPresenceEventSource = sensorUserPresenceEventSource;
        InvalidateData();
    }

    protected override HumanPresenceEvent CurrentStatus()
    {
        HumanPresenceEvent humanPresenceEvent;

        // Example: non-vision sensor, attentionCapable false, internal Disengaged; the result
        // keeps the HID level, reports InternalSensor as Invalid and faceRecognized false. With
        // attentionCapable true the snapshot is passed unchanged.
        if (biometricPresenceSensorType.IsInvalid() ||
            (!attentionCapable && biometricPresenceSensorType.IsNonVision() &&
                snapshot[HumanPresenceEvent.Sensor.InternalSensor] == HumanPresenceEvent.PresenceLevel.Disengaged))
        {
            humanPresenceEvent = new HumanPresenceEvent(new Dictionary<HumanPresenceEvent.Sensor, HumanPresenceEvent.PresenceLevel>()
            {
                { HumanPresenceEvent.Sensor.HID, snapshot[HumanPresenceEvent.Sensor.HID] },
                { HumanPresenceEvent.Sensor.InternalSensor, HumanPresenceEvent.PresenceLevel.Invalid },
            }, false);
        }
        else
        {
            humanPresenceEvent = new HumanPresenceEvent(snapshot, faceRecognized);
        }

        return humanPresenceEvent;
    }

    protected override async Task TryEnableSubscriptions()
    {
        await biometricSensorChangeEventSource.RegisterEventHandler(HandleBiometricPresenceSensorChange);
        await hidPresenceEventSource.RegisterEventHandler(HandleOsPresence);
        await sensorUserPresenceEventSource.RegisterEventHandler(HandleInternalSensorPresence);
    }

    /// <summary>
    /// Resets and publishes the invalid state before unregistering. The three unregistrations run
    /// concurrently, and the returned task completes when all of them do.
    /// </summary>
    protected override Task TryReleaseSubscriptions()
    {
        InvalidateData();
        OnStateUpdated(CurrentStatus());

        return Task.WhenAll(new List<Task>
        {
            biometricSensorChangeEventSource.UnregisterEventHandler(HandleBiometricPresenceSensorChange),
            hidPresenceEventSource.UnregisterEventHandler(HandleOsPresence),
            sensorUserPresenceEventSource.UnregisterEventHandler(HandleInternalSensorPresence)
        });
    }

    private void InvalidateData()
    {
        faceRecognized = false;
        attentionCapable = false;
        biometricPresenceSensorType = BiometricPresenceSensor.Invalid;

        snapshot[HumanPresenceEvent.Sensor.HID] = HumanPresenceEvent.PresenceLevel.Invalid;
        snapshot[HumanPresenceEvent.Sensor.InternalSensor] = HumanPresenceEvent.PresenceLevel.Invalid;
    }

    /// <summary>
    /// Each handler is async void, so exceptions are caught and logged inside, and the lock is
    /// released in finally even when publishing throws.
    /// </summary>
    private async void HandleOsPresence(object? sender, HidPresenceEvent hidPresenceEvent)
    {
        await stateLock.WaitAsync();
        try
        {
            // Unknown HID levels are ignored and leave the previous HID value in place.
            if (hidPresenceEvent.PresenceLevel != HumanPresenceEvent.PresenceLevel.Unknown &&
                snapshot[HumanPresenceEvent.Sensor.HID] !=  hidPresenceEvent.PresenceLevel)
            {
                logger.LogTrace("{ClassName}.{MethodName}() HID changed state to {PresenceLevel}",
                    nameof(HumanPresenceEventSource), nameof(HandleOsPresence), hidPresenceEvent.PresenceLevel);
                snapshot[HumanPresenceEvent.Sensor.HID] = hidPresenceEvent.PresenceLevel;
                OnStateUpdated(CurrentStatus());
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "{ClassName}.{MethodName}() Failed to update OS-reported user presence: {Exception}",
                nameof(HumanPresenceEventSource), nameof(HandleOsPresence), e);
        }
        finally
        {
            stateLock.Release();
        }
    }

    private async void HandleInternalSensorPresence(object? sender, SensorUserPresenceEvent sensorUserPresenceEvent)
    {
        await stateLock.WaitAsync();
        try
        {
            // A change in either presence level or face recognition alone is enough to publish.
            if (snapshot[HumanPresenceEvent.Sensor.InternalSensor] != sensorUserPresenceEvent.PresenceLevel.presence ||
                faceRecognized != sensorUserPresenceEvent.PresenceLevel.faceRecognized)
            {
                logger.LogTrace("{ClassName}.{MethodName}() Sensor user presence changed to {PresenceLevel}",
                    nameof(HumanPresenceEventSource), nameof(HandleInternalSensorPresence), sensorUserPresenceEvent.PresenceLevel);
                faceRecognized = sensorUserPresenceEvent.PresenceLevel.faceRecognized;
                snapshot[HumanPresenceEvent.Sensor.InternalSensor] = sensorUserPresenceEvent.PresenceLevel.presence;
                OnStateUpdated(CurrentStatus());
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "{ClassName}.{MethodName}() Failed to update sensor-reported user presence: {Exception}",
                nameof(HumanPresenceEventSource), nameof(HandleInternalSensorPresence), e);
        }
        finally
        {
            stateLock.Release();
        }
    }

    private async void HandleBiometricPresenceSensorChange(object? sender, BiometricPresenceSensorChangeEvent biometricSensorChangedEvent)
    {
        await stateLock.WaitAsync();
        try
        {
            // Logged for every event, including ones that change nothing.
            logger.LogTrace("{ClassName}.{MethodName}() Sensor changed state to {Sensor}",
                nameof(HumanPresenceEventSource), nameof(HandleBiometricPresenceSensorChange), biometricSensorChangedEvent.sensor);
            // Attention capability is compared too, because it alone can flip the masking rule in
            // CurrentStatus.
            if (biometricPresenceSensorType != biometricSensorChangedEvent.sensor ||
                attentionCapable != biometricSensorChangedEvent.AttentionCapable)
            {
                biometricPresenceSensorType = biometricSensorChangedEvent.sensor;
                attentionCapable = biometricSensorChangedEvent.AttentionCapable;
                OnStateUpdated(CurrentStatus());
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "{ClassName}.{MethodName}() Failed to update BP instance: {Exception}",
                nameof(HumanPresenceEventSource), nameof(HandleBiometricPresenceSensorChange), e);
        }
        finally
        {
            stateLock.Release();
        }
    }
}
