using System;
using System.Threading.Tasks;
using Intel.Ipf.CoreLib;
using Intel.Ipf.CoreLib.Native;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Intel.Cst.Core.Util.Registry;
using Intel.Cst.Core.EventSource.Base;

namespace Intel.Cst.Core.EventSource.Ipf;

/// <summary>
/// The BiometricPresenceSensorChangeEventSource class is responsible for handling 
/// and processing biometric presence sensor state changes. It tracks and maintains 
/// the current state of the biometric presence sensor, including its sensor capability
/// and user attention capability.
/// </summary>
internal class BiometricPresenceSensorChangeEventSource : BaseIpfEventSource<BiometricPresenceSensorChangeEvent, SensorCapability>
{
    private readonly ISensorHelper sensorHelper;
    /// <summary>
    /// The core event is decoded from an unsigned value and the EF event is matched by name. Both
    /// produce a SensorCapability, so the same handler serves either.
    /// </summary>
    private static readonly IpfEventConfiguration<SensorCapability> eventConfiguration = new IpfEventConfiguration<SensorCapability>(
        "BiometricPresenceSensorChangeEvent",
        new IpfCoreEventConfiguration<SensorCapability>(EventType.BIOMETRIC_PRESENCE_SENSOR_CHANGE, IpfDataConverter.DecodeIpfUnsignedAsSensorCapability),
        new IpfEfEventConfiguration<SensorCapability>("Platform.UserPresence.SensorCapabilityChanged", IpfDataConverter.DecodeIpfEfEventAsSensorCapability, new Version("2.2.10000")));
    private SensorCapability sensorCapability = new SensorCapability();
    private bool attentionCapable = false;
    private bool hupSensorSupported = false;
    private readonly IRegistryAccessor registryAccessor;

    /// <summary>
    /// Initializes a new instance of the BiometricPresenceSensorChangeEventSource class, 
    /// which is responsible for handling and processing biometric presence sensor state changes.
    /// </summary>
    /// <param name="loggerFactory">A factory for creating logger instances used for logging.</param>
    /// <param name="ipfStrategyFactory">A factory for creating IPF event strategies.</param>
    /// <param name="sensorHelper">An instance of ISensorHelper class for sensor-related actions.</param>
    /// <param name="registryAccessor">An instance of IRegistryAccessor class for handling Windows registry edits.</param>
    public BiometricPresenceSensorChangeEventSource(ILoggerFactory loggerFactory, IIpfEventStrategyFactory ipfStrategyFactory, ISensorHelper sensorHelper, IRegistryAccessor registryAccessor) : base(loggerFactory, ipfStrategyFactory, eventConfiguration)
    {
        this.sensorHelper = sensorHelper;
        this.registryAccessor = registryAccessor;
        // The flag is read only once, here. A later change to the registry value is not seen by
        // this instance.
        ReadHupSupportRegistryKey();
    }

    /// <summary>
    /// Retrieves the current status of the biometric sensor.
    /// </summary>
    /// <returns>A BiometricPresenceSensorChangeEvent object representing the current biometric sensor status.</returns>
    protected override BiometricPresenceSensorChangeEvent CurrentStatus()
    {
        // A fresh event is built from the cached fields on every call. Before any capability is
        // accepted, it reports a default SensorCapability with attention false.
        return new BiometricPresenceSensorChangeEvent(sensorCapability.SensorType, null, attentionCapable, sensorCapability.FaceIdSupported, sensorCapability.FaceIdEnrolled, sensorCapability.Source);
    }

    /// <summary>
    /// Handles a new sensor capability event, updating the current capability if it has changed. 
    /// If the new capability source is OS_HUMAN_PRESENCE and the HUP sensor is not supported, the current state
    /// is reset and only its source is updated.
    /// </summary>
    /// <param name="newData">The new sensor capability data to handle.</param>
    /// <returns>A boolean indicating whether the capability has changed.</returns>
    protected override async Task<bool> HandleEventWithLock(SensorCapability newData)
    {
        logger.LogTrace("{ClassName}.{MethodName}({NewData}) started", nameof(BiometricPresenceSensorChangeEventSource), nameof(HandleEventWithLock), newData);

        // An equal capability returns false without touching the cached state or querying
        // attention again.
        bool changed = sensorCapability != newData;

        if (changed)
        {
            logger.LogDebug("{ClassName}.{MethodName}({NewData}) sensor type updated", nameof(BiometricPresenceSensorChangeEventSource), nameof(HandleEventWithLock), newData);
            // OS presence capabilities are honoured only when the registry flag is set. Otherwise
            // the state falls back to defaults with only the OS source kept, and the change is
            // still reported.
            if (newData.Source == SensorSource.OS_HUMAN_PRESENCE && !hupSensorSupported)
            {
                InvalidateState();
                sensorCapability.Source = SensorSource.OS_HUMAN_PRESENCE;
                logger.LogTrace("{ClassName}.{MethodName}() Sensor Source is not INTEL_BIOMETRIC_PRESENCE", nameof(BiometricPresenceSensorChangeEventSource), nameof(HandleEventWithLock));
            }
            else
            {
                // This must be assigned before GetAttentionCapable, because its fallback reads
                // sensorCapability.SensorType.
                sensorCapability = newData;
                attentionCapable = await GetAttentionCapable();
                logger.LogTrace("{ClassName}.{MethodName}() Sensor Source is {sensorSource}", nameof(BiometricPresenceSensorChangeEventSource), nameof(HandleEventWithLock), newData.Source);
            }
        }

        return await Task.FromResult(changed);
    }

    /// <summary>
    /// This never throws. If the helper fails, attention capability is inferred from whether the
    /// accepted sensor type is a vision sensor.
    /// </summary>
    private async Task<bool> GetAttentionCapable()
    {
        bool attentionCapable;
        try
        {
            attentionCapable = await sensorHelper.IsSystemAttentionCapable();
            logger.LogTrace("{ClassName}.{MethodName}() System {AttentionCapable} attention capable", nameof(BiometricPresenceSensorChangeEventSource), nameof(GetAttentionCapable), attentionCapable ? "is" : "is not");
        }
        catch (Exception e)
        {
            attentionCapable = sensorCapability.SensorType.IsVision();
            logger.LogError(e, "{ClassName}.{MethodName}() Failed to determine BP sensor capabilities! Falling back to vision capability: {AttentionCapable} with Exception: {Exception}", nameof(BiometricPresenceSensorChangeEvent), nameof(GetAttentionCapable), attentionCapable, e);
        }

        return attentionCapable;
    }

    /// <summary>
    /// Sets the flag that HandleEventWithLock checks before accepting an OS_HUMAN_PRESENCE
    /// capability.
    /// </summary>
    private void ReadHupSupportRegistryKey()
    {
        hupSensorSupported = registryAccessor.GetBoolRegistryValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\IntelCstService\\Parameters", "IsHupSensorSupported");

    }

    /// <summary>
    /// Resets the current state of the biometric presence sensor capability and attention capability.
    /// </summary>
    protected override void InvalidateState()
    {
        // This resets to the same defaults the fields start with, so CurrentStatus looks as it did
        // before any event.
        sensorCapability = new SensorCapability();
        attentionCapable = false;
    }
}
