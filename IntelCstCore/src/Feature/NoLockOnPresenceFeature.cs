/*
 * Drives the actor from flags gathered from event sources: CST enable, external monitor, connected
 * standby, power source, battery level, OS presence sensing, sensor capability and, while
 * subscribed, combined presence. Each event and option change is applied under one semaphore. Each
 * is followed by the same two steps: refresh the presence subscription, then start or stop the
 * actor. The shared NoLockOnPresenceFeatureState receives the values that decide capability.
 * ExecuteAsync registers the persistent sources, applies the current options once and waits for
 * shutdown, then unregisters everything and stops the actor.
 */
using Intel.Cst.Client;
using Intel.Cst.Core.Bus;
using Intel.Cst.Core.Capabilities.Static;
using Intel.Cst.Core.Conf;
using Intel.Cst.Core.EventSource;
using Intel.Cst.Core.Feature.Components;
using Intel.Cst.Core.SensorEvent;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Feature;

/// <summary>
/// Keeps the OS screen auto-lock off while the user is present and the feature is allowed to run,
/// and hands it back to the OS otherwise. The actor does the OS work and its fail-safe.
/// </summary>
internal class NoLockOnPresenceFeature : BaseFeature
{
    /// <summary>
    /// UpdateOptionFromFeatureProperty works on a clone and leaves the instance it is called on
    /// unchanged.
    /// </summary>
    public class Options : IFeatureConfig
    {
        /// <summary>
        /// FeatureProperty.FeatureEnabled changes NLoPEnabled. OkToRun and
        /// RefreshSensorSubscription both read it.
        /// </summary>
        public bool NLoPEnabled { get; set; } = true;
        /// <summary>
        /// Normalize passes this to OptionsValidator with the bounds 0 and 28,800,000 ms (8 hours)
        /// and the 5000 ms default.
        /// </summary>
        public int WaitInterval { get; set; } = DEFAULT_WAIT_INTERVAL;
        /// <summary>
        /// When false, OkToRun returns false while an external monitor is reported connected.
        /// </summary>
        public bool EnableNLoPWithExternalMonitor { get; set; } = true;
        /// <summary>
        /// When false and the power source is DC, OkToRun requires a known battery percentage at or
        /// above LowBatteryRemainingPercentageLimit.
        /// </summary>
        public bool EnableOnBattery { get; set; } = true;
        /// <summary>
        /// Battery percentage below which the feature stays off when running on battery and
        /// EnableOnBattery is off.
        /// </summary>
        public int LowBatteryRemainingPercentageLimit { get; set; } = DEFAULT_LOW_BATTERY_REMAINING_PERCENTAGE_LIMIT;
        /// <summary>
        /// Time in ms without HID input after which the actor gives the auto-lock back to the OS.
        /// </summary>
        public int FailSafeTimeout { get; set; } = DEFAULT_FAIL_SAFE_TIMEOUT;

        /// <summary>
        /// Converts to the client's NoLockOnPresenceFeatures, carrying the same six values.
        /// </summary>
        public FeatureSetting AsClientFeatureSetting()
        {
            return new NoLockOnPresenceFeatures()
            {
                NLoPEnabled = NLoPEnabled,
                WaitInterval = WaitInterval,
                EnableNLoPWithExternalMonitor = EnableNLoPWithExternalMonitor,
                EnableOnBattery = EnableOnBattery,
                LowBatteryRemainingPercentageLimit = LowBatteryRemainingPercentageLimit,
                FailSafeTimeout = FailSafeTimeout,
            };
        }

        /// <summary>
        /// Returns a changed copy, or null when the value is null, the property is not one of this
        /// feature's or the conversion throws.
        /// </summary>
        public IFeatureConfig UpdateOptionFromFeatureProperty(FeatureProperty featureProperty, object propertyValue)
        {
            // The clone is what gets changed, so a failed conversion leaves the current options as
            // they were.
            var newOptions = (Options)Clone();
            try
            {
                // A null value is refused before the switch because Convert.ToBoolean(null) gives
                // false and Convert.ToInt32(null) gives zero instead of throwing.
                if (propertyValue is null)
                {
                    return null!;
                }
                // Only these six properties apply here. Any other, such as
                // FeatureProperty.AppName, reaches default and returns null.
                switch (featureProperty)
                {
                    case FeatureProperty.FeatureEnabled:
                        // Convert accepts a bool, a string such as "true", or a number (nonzero
                        // gives true). Text it cannot parse throws and ends in the catch.
                        newOptions.NLoPEnabled = Convert.ToBoolean(propertyValue);
                        break;
                    case FeatureProperty.WaitInterval:
                        // Convert.ToInt32 rounds fractions to even: 2500.5 becomes 2500 and 2501.5
                        // becomes 2502. A value outside int range throws OverflowException, which
                        // is caught below.
                        newOptions.WaitInterval = Convert.ToInt32(propertyValue);
                        break;
                    case FeatureProperty.EnableWithExtMonitor:
                        newOptions.EnableNLoPWithExternalMonitor = Convert.ToBoolean(propertyValue);
                        break;
                    case FeatureProperty.EnableOnBattery:
                        newOptions.EnableOnBattery = Convert.ToBoolean(propertyValue);
                        break;
                    case FeatureProperty.LowBatteryRemainingPercentageLimit:
                        // OkToRun compares this with the battery percentage, and ApplyOptions
                        // passes it to the feature state cast to uint.
                        newOptions.LowBatteryRemainingPercentageLimit = Convert.ToInt32(propertyValue);
                        break;
                    case FeatureProperty.FailSafeTimeout:
                        // This class never reads FailSafeTimeout; it reaches the actor inside the
                        // Options passed to StartNoLockOnPresence.
                        newOptions.FailSafeTimeout = Convert.ToInt32(propertyValue);
                        break;
                    default:
                        // Any other property belongs to another feature, so no updated copy is
                        // returned.
                        return null!;
                }
            }
            catch (Exception)
            {
                // Conversion failures such as FormatException, InvalidCastException or
                // OverflowException end here and also give null.
                return null!;
            }
            return newOptions;
        }

        /// <summary>
        /// Not supported for this options type; calling it throws.
        /// </summary>
        public void SetFromClientFeatureSetting(FeatureSetting settings)
        {
            throw new NotSupportedException();
        }

        public Tuple<bool, string> Validate()
        {
            throw new NotSupportedException();
        }

        public void Normalize()
        {
            // Each millisecond value goes through OptionsValidator with its bounds and default.
            // The percentage uses its own helper with the 15 percent default.
            WaitInterval = OptionsValidator.NormalizeNumericOption(WaitInterval, OPTION_MILLISECOND_MIN, OPTION_MILLISECOND_MAX, DEFAULT_WAIT_INTERVAL);
            FailSafeTimeout = OptionsValidator.NormalizeNumericOption(FailSafeTimeout, OPTION_MILLISECOND_MIN, OPTION_MILLISECOND_MAX, DEFAULT_FAIL_SAFE_TIMEOUT);
            LowBatteryRemainingPercentageLimit = OptionsValidator.NormalizePercentageOption(LowBatteryRemainingPercentageLimit, DEFAULT_LOW_BATTERY_REMAINING_PERCENTAGE_LIMIT);
        }

        /// <summary>
        /// All settings are value types, so a memberwise copy is a full copy.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        public override bool Equals(object? obj)
        {
            // Compares all six settings, so a change to any of them makes two instances unequal.
            return obj is Options options &&
                   NLoPEnabled == options.NLoPEnabled &&
                   WaitInterval == options.WaitInterval &&
                   EnableNLoPWithExternalMonitor == options.EnableNLoPWithExternalMonitor &&
                   EnableOnBattery == options.EnableOnBattery &&
                   LowBatteryRemainingPercentageLimit == options.LowBatteryRemainingPercentageLimit &&
                   FailSafeTimeout == options.FailSafeTimeout;
        }

        public override int GetHashCode()
        {
            // Hashes the same six fields that Equals compares, so equal options hash alike.
            return HashCode.Combine(NLoPEnabled, WaitInterval, EnableNLoPWithExternalMonitor, EnableOnBattery, LowBatteryRemainingPercentageLimit, FailSafeTimeout);
        }
    }

    private const int DEFAULT_WAIT_INTERVAL = 5000;   // 5s
    private const int DEFAULT_FAIL_SAFE_TIMEOUT = 600000; // 10 minutes
    /// <summary>
    /// With the power source on DC and EnableOnBattery off, the feature runs only at 15 percent or
    /// more by default.
    /// </summary>
    private const int DEFAULT_LOW_BATTERY_REMAINING_PERCENTAGE_LIMIT = 15;
    private const int OPTION_MILLISECOND_MIN = 0;
    /// <summary>
    /// 8 hours × 3600 s × 1000 ms = 28,800,000 ms, the upper bound for WaitInterval and
    /// FailSafeTimeout.
    /// </summary>
    private const int OPTION_MILLISECOND_MAX = 28800000; // 8 hours

    private readonly ILogger<NoLockOnPresenceFeature> logger;
    private readonly ILoggerFactory loggerFactory;
    private readonly IConfigProvider<Options> options;
    private readonly IEventSource<EnableDisableChangeEvent> enableDisableEventSource;
    private readonly IEventSource<HumanPresenceEvent> presenceEventSource;
    private readonly IEventSource<ExternalMonitorEvent> externalMonitorEventSource;
    private readonly IEventSource<ConnectedStandbyEvent> connectedStandbyEventSource;
    private readonly IEventSource<OsPowerSourceChangeEvent> osPowerSourceChangeEventSource;
    private readonly IEventSource<BatteryPercentageEvent> batteryPercentageEventSource;
    private readonly IEventSource<HardwareCapabilityAvailableEvent<SensorCapabilities>> sensorCapabilityEventSource;
    private readonly IEventSource<OsSensingActiveEvent> osSensingActiveEventSource;
    private readonly INoLockOnPresenceActor actor;
    private readonly NoLockOnPresenceFeatureState currentState;

    /// <summary>
    /// These flags are written only by handlers inside UpdateAndRefresh and read by OkToRun under
    /// stateLock. cstEnabled and presenceCapable start true, so nothing is blocked before their
    /// first events arrive.
    /// </summary>
    private bool cstEnabled = true;
    private bool externalMonitorConnected;
    private bool inConnectedStandby;
    /// <summary>
    /// While OS presence sensing is on, the feature unsubscribes from presence and OkToRun returns
    /// false.
    /// </summary>
    private bool isHupEnabled;
    private bool presenceCapable = true;
    /// <summary>
    /// Serializes the handlers, so each refresh sees a consistent set of values.
    /// </summary>
    private readonly SemaphoreSlim stateLock = new(1, 1);
    /// <summary>
    /// Set at the start of ExecuteAsync. Before then it is the default token, which never cancels.
    /// </summary>
    private CancellationToken serviceShutdownToken;

    public NoLockOnPresenceFeature(ILoggerFactory loggerFactory,
        IConfigProvider<Options> options,
        IEventSource<EnableDisableChangeEvent> enableDisableEventSource,
        IEventSource<HumanPresenceEvent> presenceEventSource,
        IEventSource<ExternalMonitorEvent> externalMonitorEventSource,
        IEventSource<ConnectedStandbyEvent> connectedStandbyEventSource,
        IEventSource<OsPowerSourceChangeEvent> osPowerSourceChangeEventSource,
        IEventSource<BatteryPercentageEvent> batteryPercentageEventSource,
        IEventSource<HardwareCapabilityAvailableEvent<SensorCapabilities>> sensorCapabilityEventSource,
        IEventSource<OsSensingActiveEvent> osSensingActiveEventSource,
        INoLockOnPresenceActor actor)
    {
        this.loggerFactory = loggerFactory;
        logger = loggerFactory.CreateLogger<NoLockOnPresenceFeature>();
        this.options = options;
        this.enableDisableEventSource = enableDisableEventSource;
        this.presenceEventSource = presenceEventSource;
        this.externalMonitorEventSource = externalMonitorEventSource;
        this.connectedStandbyEventSource = connectedStandbyEventSource;
        this.osPowerSourceChangeEventSource = osPowerSourceChangeEventSource;
        this.batteryPercentageEventSource = batteryPercentageEventSource;
        this.sensorCapabilityEventSource = sensorCapabilityEventSource;
        this.osSensingActiveEventSource = osSensingActiveEventSource;
        this.actor = actor;
        // The state is given ReportFeatureStateChanged as its callback for pushing changes to
        // BaseFeature's observers.
        currentState = new NoLockOnPresenceFeatureState(loggerFactory, ReportFeatureStateChanged);
    }

    protected override IFeatureState CurrentState => currentState;

    /// <summary>
    /// Presence is left out because RefreshSensorSubscription adds and removes that handler itself.
    /// </summary>
    private async Task RegisterPersistentEventSources()
    {
        await enableDisableEventSource.RegisterEventHandler(HandleCstEnableDisable);
        await externalMonitorEventSource.RegisterEventHandler(HandleExternalMonitor);
        await connectedStandbyEventSource.RegisterEventHandler(HandleConnectedStandby);
        await osPowerSourceChangeEventSource.RegisterEventHandler(HandleOsPowerSource);
        await batteryPercentageEventSource.RegisterEventHandler(HandleBatteryPercentage);
        await osSensingActiveEventSource.RegisterEventHandler(HandleOsSensingActiveChanged);
        await sensorCapabilityEventSource.RegisterEventHandler(HandleSensorCapabilities);
    }

    /// <summary>
    /// Removes the same seven handlers; ExecuteAsync's finally removes presence separately.
    /// </summary>
    private async Task UnregisterPersistentEventSources()
    {
        await enableDisableEventSource.UnregisterEventHandler(HandleCstEnableDisable);
        await externalMonitorEventSource.UnregisterEventHandler(HandleExternalMonitor);
        await connectedStandbyEventSource.UnregisterEventHandler(HandleConnectedStandby);
        await osPowerSourceChangeEventSource.UnregisterEventHandler(HandleOsPowerSource);
        await batteryPercentageEventSource.UnregisterEventHandler(HandleBatteryPercentage);
        await osSensingActiveEventSource.UnregisterEventHandler(HandleOsSensingActiveChanged);
        await sensorCapabilityEventSource.UnregisterEventHandler(HandleSensorCapabilities);
    }

    /// <summary>
    /// Presence is listened to only while CST and the feature are enabled, the system is out of
    /// connected standby and OS presence sensing is off. Unsubscribing drops the last presence.
    /// </summary>
    private async Task RefreshSensorSubscription()
    {
        // Example: with CST and the feature enabled and out of standby, turning OS presence
        // sensing on takes the else branch. That unsubscribes and sets the level to Invalid.
        if (cstEnabled && options.GetConfig().NLoPEnabled && !inConnectedStandby && !isHupEnabled)
        {
            await presenceEventSource.RegisterEventHandler(HandlePresence);
        }
        else
        {
            await presenceEventSource.UnregisterEventHandler(HandlePresence);
            // Without this reset, a stale Present level would keep RefreshNoLockOnPresence
            // starting the actor after presence events stopped arriving.
            currentState.CurrentCombinedPresenceLevel = HumanPresenceEvent.PresenceLevel.Invalid;
        }
        // Runs on both branches. Presence counts as capable only when the sensor reports it and OS
        // sensing is off.
        currentState.PresenceCapable = presenceCapable && !isHupEnabled;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogTrace($"{nameof(NoLockOnPresenceFeature)}.{nameof(ExecuteAsync)}() started.");
        // Stored before any UpdateAndRefresh call, which waits on stateLock with this token and
        // hands it to the actor.
        serviceShutdownToken = stoppingToken;
        try
        {
            // Persistent handlers are attached before the initial options are applied.
            await RegisterPersistentEventSources();

            using CallbackContainer callbackContainer = new CallbackContainer(loggerFactory);
            using ISubscription<Options> optionsSubscription = options.GetChangeListener();
            // Option changes read from the subscription go to HandleOptionsChange. Both using
            // declarations are disposed when the try block is left.
            callbackContainer.AddCallback(optionsSubscription.Reader, HandleOptionsChange);

            // The initial state and the first actor decision come from the current config, not
            // from a change event.
            await UpdateAndRefresh(() => ApplyOptions(options.GetConfig()));
            logger.LogTrace($"{nameof(NoLockOnPresenceFeature)}.{nameof(ExecuteAsync)}() initialization complete.");

            // Waits here until the stopping token is cancelled; shutdown work is done in finally.
            await stoppingToken;
        }
        catch (OperationCanceledException)
        {
            // Expected on shutdown.
        }
        catch (Exception e)
        {
            logger.LogError(e, "{ClassName}.{MethodName}() Error starting NLoP: {Exception}", nameof(NoLockOnPresenceFeature), nameof(ExecuteAsync), e);
            // Rethrown after logging; the finally block below still unregisters handlers and stops
            // the actor.
            throw;
        }
        finally
        {
            // Presence may or may not be registered at this point, so it is unregistered
            // unconditionally.
            await presenceEventSource.UnregisterEventHandler(HandlePresence);
            await UnregisterPersistentEventSources();
            // The auto-lock is always handed back to the OS when the service stops.
            try
            {
                // Runs even after a failed start. A failure here is only logged, so the finally
                // block completes.
                await actor.StopNoLockOnPresence();
            }
            catch (Exception e)
            {
                logger.LogError(e, "{ClassName}.{MethodName}() Unable to stop NLoP on shutdown! Exception: {Exception}", nameof(NoLockOnPresenceFeature), nameof(ExecuteAsync), e);
            }
            logger.LogTrace($"{nameof(NoLockOnPresenceFeature)}.{nameof(ExecuteAsync)}() stopped!");
        }
    }

    /// <summary>
    /// Only these three settings reach the state; the rest are read from options where needed.
    /// </summary>
    private void ApplyOptions(Options newOptions)
    {
        currentState.FeatureEnabled = newOptions.NLoPEnabled;
        currentState.EnableOnBattery = newOptions.EnableOnBattery;
        currentState.LowBatteryRemainingPercentageLimit = (uint)newOptions.LowBatteryRemainingPercentageLimit;
    }

    /// <summary>
    /// Goes through UpdateAndRefresh like the event handlers, so option changes and events never
    /// interleave.
    /// </summary>
    private async Task HandleOptionsChange(Options newOptions, CancellationToken stoppingToken)
    {
        logger.LogTrace("{ClassName}.{MethodName}() Got options change! Enabled: {Enabled}", nameof(NoLockOnPresenceFeature), nameof(HandleOptionsChange), newOptions.NLoPEnabled);
        await UpdateAndRefresh(() => ApplyOptions(newOptions));
    }

    /// <summary>
    /// Applies one change under stateLock, then refreshes the subscription and the actor.
    /// </summary>
    private async Task UpdateAndRefresh(System.Action update)
    {
        // Waiting with the shutdown token lets a pending update give up when the service stops. It
        // throws OperationCanceledException, which HandleEvent ignores.
        await stateLock.WaitAsync(serviceShutdownToken);
        try
        {
            // The value is set first, then the subscription is refreshed, then the actor. This way
            // the actor decision sees any presence reset made by the subscription step.
            update();
            await RefreshSensorSubscription();
            await RefreshNoLockOnPresence();
        }
        finally
        {
            // Released only after the actor call finishes, so the next update waits for the whole
            // refresh.
            stateLock.Release();
        }
    }

    /// <summary>
    /// Event handlers are async void, so every change goes through here and errors are logged.
    /// </summary>
    private async void HandleEvent(AbstractSensorEvent? evt, System.Action update, string methodName)
    {
        // A null event is skipped; HandleSensorCapabilities passes null when the capability is
        // missing.
        if (evt is null)
        {
            return; // Previous event wasn't handled
        }
        try
        {
            logger.LogTrace("{ClassName}.{MethodName}({Event}) started.", nameof(NoLockOnPresenceFeature), methodName, evt);
            await UpdateAndRefresh(update);
        }
        catch (OperationCanceledException)
        {
            // Shutting down.
        }
        catch (Exception e)
        {
            // Catching here keeps exceptions inside the async void method, where an escaping one
            // would be rethrown on the thread pool and could end the process.
            logger.LogError(e, "{ClassName}.{MethodName}({Event}) Error handling event: {Exception}", nameof(NoLockOnPresenceFeature), methodName, evt, e);
        }
    }

    /// <summary>
    /// Each handler only records one value, and HandleEvent makes recording and refreshing a single
    /// locked step.
    /// </summary>
    private void HandleCstEnableDisable(object? sender, EnableDisableChangeEvent evt) =>
        HandleEvent(evt, () => cstEnabled = evt.CstEnabled, nameof(HandleCstEnableDisable));

    private void HandleExternalMonitor(object? sender, ExternalMonitorEvent evt) =>
        HandleEvent(evt, () => externalMonitorConnected = evt.hasExternalMonitor, nameof(HandleExternalMonitor));

    private void HandleConnectedStandby(object? sender, ConnectedStandbyEvent evt) =>
        HandleEvent(evt, () => inConnectedStandby = evt.enteredConnectedStandby, nameof(HandleConnectedStandby));

    /// <summary>
    /// Power and battery go straight into the state, which uses them for its capability check;
    /// OkToRun reads them back from it.
    /// </summary>
    private void HandleOsPowerSource(object? sender, OsPowerSourceChangeEvent evt) =>
        HandleEvent(evt, () => currentState.PowerState = evt.state, nameof(HandleOsPowerSource));

    private void HandleBatteryPercentage(object? sender, BatteryPercentageEvent evt) =>
        HandleEvent(evt, () => currentState.BatteryPercentage = evt.newPercentage, nameof(HandleBatteryPercentage));

    private void HandleOsSensingActiveChanged(object? sender, OsSensingActiveEvent evt) =>
        HandleEvent(evt, () => isHupEnabled = evt.isHupEnabled, nameof(HandleOsSensingActiveChanged));

    /// <summary>
    /// A null event or a missing Capability becomes null, so evt! in the lambda is reached only
    /// when both are present.
    /// </summary>
    private void HandleSensorCapabilities(object? sender, HardwareCapabilityAvailableEvent<SensorCapabilities>? evt) =>
        HandleEvent(evt?.Capability is null ? null : evt, () => presenceCapable = evt!.Capability.PresenceCapable, nameof(HandleSensorCapabilities));

    /// <summary>
    /// Attached only while RefreshSensorSubscription allows it. Each event replaces the combined
    /// presence level.
    /// </summary>
    private void HandlePresence(object? sender, HumanPresenceEvent evt) =>
        HandleEvent(evt, () => currentState.CurrentCombinedPresenceLevel = evt.CombinedPresence, nameof(HandlePresence));

    /// <summary>
    /// The feature may run while CST and the feature are enabled, OS presence sensing is off, the
    /// system is out of connected standby, an external monitor is allowed or absent, and on
    /// battery with EnableOnBattery off the battery is at or above the limit.
    /// </summary>
    private bool OkToRun()
    {
        // Read once, so every check below uses the same options.
        var currentOptions = options.GetConfig();
        if (!cstEnabled || !currentOptions.NLoPEnabled || isHupEnabled || inConnectedStandby)
        {
            return false;
        }
        if (externalMonitorConnected && !currentOptions.EnableNLoPWithExternalMonitor)
        {
            return false;
        }
        if (currentState.PowerState.GetValueOrDefault() == OsPowerSourceChangeEvent.PowerSource.DC && !currentOptions.EnableOnBattery)
        {
            // Example with the limit at 15: a reading of 14 gives false, 15 gives true, and no
            // reading yet gives false.
            return currentState.BatteryPercentage is not null && currentState.BatteryPercentage >= currentOptions.LowBatteryRemainingPercentageLimit;
        }
        return true;
    }

    /// <summary>
    /// Caller holds stateLock. Auto-lock stays off only while the combined presence is present.
    /// </summary>
    private async Task RefreshNoLockOnPresence()
    {
        // Present and SecondaryPresent both count as present. Invalid or any other level stops the
        // actor.
        if (OkToRun() && currentState.CurrentCombinedPresenceLevel is HumanPresenceEvent.PresenceLevel.Present or HumanPresenceEvent.PresenceLevel.SecondaryPresent)
        {
            logger.LogTrace($"{nameof(NoLockOnPresenceFeature)}.{nameof(RefreshNoLockOnPresence)}() User present: keeping OS auto-lock off.");
            // Called again on every refresh while the user is present, each time with the current
            // options.
            await actor.StartNoLockOnPresence(options.GetConfig(), serviceShutdownToken);
        }
        else
        {
            logger.LogTrace($"{nameof(NoLockOnPresenceFeature)}.{nameof(RefreshNoLockOnPresence)}() Not OK or user absent: OS auto-lock restored.");
            // Called on every refresh where running is not allowed, not only on a change.
            await actor.StopNoLockOnPresence();
        }
    }
}
