using Intel.Cst.Core.Conf;
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Newtonsoft.Json.Linq;
using Intel.Cst.Core.Util.Registry;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.EventSource.Ipf;

/// <summary>
/// Struct for the data from the event
/// </summary>
public struct OsSensingActiveState
{
    /// <summary>
    /// Sensor ID of the sensor that was selected
    /// </summary>
    public string SensorId { get; set; }

    /// <summary>
    /// Indicates whether LockOnLeave is supported
    /// </summary>
    public bool LockOnLeaveSupported { get; set; }

    /// <summary>
    /// Indicates whether WakeOnApproach is supported
    /// </summary>
    public bool WakeOnApproachSupported { get; set; }

    /// <summary>
    /// Indicates whether Dimming is supported
    /// </summary>
    public bool DimmingSupported { get; set; }
}

/// <summary>
/// Receives updates from the IPF human sensing platform
/// </summary>
internal class OsSensingActiveEventSource : BaseIpfEventSource<OsSensingActiveEvent, OsSensingActiveState>
{

    /// <summary>
    /// There is no core configuration here; this event is received only through the named platform
    /// event.
    /// </summary>
    private static readonly IpfEventConfiguration<OsSensingActiveState> eventConfiguration =
        new("OsSensingActiveEvent",
            null,
            new IpfEfEventConfiguration<OsSensingActiveState>(
                "Platform.Extension.HumanPresence.HupSettingsChanged",
                new Func<JObject, OsSensingActiveState>(IpfDataConverter.DecodeIpfEventAsOsSensingActiveState),
                new Version("2.2.10000")));

    /// <summary>
    /// HUP raw value
    /// </summary>
    private bool isHupEnabled;

    /// <summary>
    /// Private copy of HuP Conflict detection feature registry value
    /// </summary>
    private bool isHupConflictDetectionEnabled;

    /// <summary>
    /// Indicates whether legacy features are disabled
    /// </summary>
    private bool areLegacyFeaturesDisabled;

    /// <summary>
    /// Registry accessor to read/write registry
    /// </summary>
    private readonly IRegistryAccessor registryAccessor;

    /// <summary>
    /// Main constructor for the OsSensingActiveEventSource.
    /// </summary>
    /// <param name="loggerFactory">The logger factory to use</param>
    /// <param name="ipfStrategyFactory">The IpfEventStrategyFactory to use</param>
    /// <param name="registryAccessor">RegistryAccessor for reading role from registry</param>
    public OsSensingActiveEventSource(
        ILoggerFactory loggerFactory,
        IIpfEventStrategyFactory ipfStrategyFactory,
        IRegistryAccessor registryAccessor) :
        base(loggerFactory, ipfStrategyFactory, eventConfiguration)
    {
        this.registryAccessor = registryAccessor;

        // Any registry failure leaves both flags at their default false, so conflict detection is
        // off and legacy features stay enabled.
        try
        {
            isHupConflictDetectionEnabled = this.registryAccessor.GetBoolRegistryValue(
                "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\IntelCstService\\Parameters",
                "AllowOsHumanPresenceConflictDetection");

            // Read in the same try as the previous value, so if the first read throws this one is
            // skipped and stays false.
            areLegacyFeaturesDisabled = this.registryAccessor.GetBoolRegistryValue(
                "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\IntelCstService\\Parameters",
                "DisableLegacyFeatures");

            logger.LogTrace(
                "{ClassName}.{MethodName}() HuP conflict detection is {isHupConflictDetectionEnabled}. " +
                "DisableLegacyFeatures is {areLegacyFeaturesDisabled}.",
                nameof(OsSensingActiveEventSource),
                nameof(OsSensingActiveEventSource),
                isHupConflictDetectionEnabled ? "Active" : "Disabled",
                areLegacyFeaturesDisabled);
        }
        catch (Exception ex)
        {
            logger.LogError(ex,
                "{ClassName}.{MethodName}() Failed to determine HuP conflict detection registry!  " +
                "Setting to disabled by default. {Exception}",
                nameof(OsSensingActiveEventSource),
                nameof(OsSensingActiveEventSource),
                ex);
        }
    }

    /// <inheritdoc />
    protected override OsSensingActiveEvent CurrentStatus()
    {
        return new OsSensingActiveEvent(isHupEnabled);
    }

    /// <inheritdoc />
    protected override Task<bool> HandleEventWithLock(OsSensingActiveState newData)
    {
        logger.LogTrace(
            "{ClassName}.{MethodName}() started. " +
            "ConflictDetectionEnabled: {conflictDetection} " +
            "Sensor ID: {SensorId}, " +
            "LockOnLeaveSupported: {LockSupported}, " +
            "WakeOnApproachSupported: {WakeSupported}, " +
            "DimSupported: {DimSupported}",
            nameof(OsSensingActiveEventSource),
            nameof(HandleEventWithLock),
            isHupConflictDetectionEnabled,
            newData.SensorId,
            newData.LockOnLeaveSupported,
            newData.WakeOnApproachSupported,
            newData.DimmingSupported
        );

        // && binds tighter than ||: with legacy features disabled, the result is active whatever
        // the sensor reports; otherwise conflict detection must be on and at least one of lock,
        // wake or dim must be supported. Example: false || (true && (false || true || false))
        // gives true.
        var isActive = areLegacyFeaturesDisabled ||
                       isHupConflictDetectionEnabled &&
                       (newData.LockOnLeaveSupported ||
                        newData.WakeOnApproachSupported ||
                        newData.DimmingSupported);

        // Only a flip of the computed flag is reported; a settings event with different sensor
        // details but the same outcome publishes nothing.
        if (isHupEnabled != isActive)
        {
            isHupEnabled = isActive;
            return Task.FromResult(true);
        }

        return Task.FromResult(false);
    }

    /// <inheritdoc />
    protected override void InvalidateState()
    {
        // After invalidation the source reads as inactive, so a later event that computes active
        // is published again.
        isHupEnabled = false;
    }
}
