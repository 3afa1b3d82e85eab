/*
 * Keeps the system's wake-on-approach setting in step with its conditions. Power source, battery
 * level, external monitor, connected standby, global enable/disable, OS sensing and
 * presence-sensor events are recorded in fields or in a shared feature state object. After each
 * relevant change, OkToWake decides whether waking is allowed and an actor is told to enable or
 * disable it. These updates run under one semaphore, so events from different sources are applied
 * one at a time. Sensor events are subscribed only while the feature is on and isHupEnabled is
 * false, and no change is made during connected standby.
 */
using System.Collections.Generic;
using Intel.Cst.Client;
using Intel.Cst.Core.Conf;
using Intel.Cst.Core.Feature.Components;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.EventSource;
using Intel.Cst.Core.Capabilities.Static;
using Intel.Cst.Core.Bus;
using Intel.Cst.Core.Util;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Feature;

/// <summary>
/// Every event handler here comes as a pair: an async void wrapper that the event source calls,
/// which drops null events and logs any exception, and an awaitable method that does the work under
/// stateLock. An exception leaving an async void method cannot be observed by the event source,
/// which is why the wrapper catches it.
/// </summary>
internal class WakeOnApproachFeature : BaseFeature
{
    /// <summary>
    /// User settings for the feature; instances are treated as values, with Clone, Equals and
    /// GetHashCode all covering the same four properties.
    /// </summary>
    public class Options : IFeatureConfig
    {
        public bool WOAEnabled { get; set; } = true;
        public bool WakeOnLowBattery { get; set; } = true;
        /// <summary>
        /// Starts at the class default of 15, so on battery power with WakeOnLowBattery off, waking
        /// is allowed at 15 percent and above.
        /// </summary>
        public int LowBatteryRemainingPercentageLimit { get; set; } = DEFAULT_LOW_BATTERY_REMAINING_PERCENTAGE_LIMIT;
        public bool EnableWakeWithExternalMonitor { get; set; } = true;

        /// <summary>
        /// Maps the four settings one to one onto the client-facing WakeFeatures shape.
        /// </summary>
        public FeatureSetting AsClientFeatureSetting()
        {
            var result = new WakeFeatures()
            {
                WOAEnabled = WOAEnabled,
                WakeOnLowBattery = WakeOnLowBattery,
                LowBatteryRemainingPercentageLimit = LowBatteryRemainingPercentageLimit,
                EnableWakeWithExternalMonitor = EnableWakeWithExternalMonitor,
            };

            return result;
        }

        /// <summary>
        /// Returns a new Options with one property changed, leaving this instance untouched, or
        /// null when the value is null, the property is not one of the four handled here, or
        /// conversion throws. For example, WakeLowBatteryThreshold with the string "20" gives a
        /// copy whose limit is 20, while "abc" makes Convert.ToInt32 throw and the caller gets
        /// null. No normalization happens here; Normalize is a separate step.
        /// </summary>
        public IFeatureConfig UpdateOptionFromFeatureProperty(FeatureProperty featureProperty, object? propertyValue)
        {
            // The copy is made before any checks, so every path that returns a value returns the
            // copy and never mutates the instance the caller holds.
            var anOptions = (Options) Clone();

            try
            {
                if (propertyValue is null)
                {
                    return null!;
                }

                // Each case converts the loosely typed value to the property's type; a conversion
                // failure falls through to the catch below.
                switch (featureProperty)
                {
                    case FeatureProperty.WakeLowBatteryThreshold:
                        anOptions.LowBatteryRemainingPercentageLimit = Convert.ToInt32(propertyValue);
                        break;
                    case FeatureProperty.WakeEnableExternalMonitor:
                        anOptions.EnableWakeWithExternalMonitor = Convert.ToBoolean(propertyValue);
                        break;
                    case FeatureProperty.WOAEnabled:
                        anOptions.WOAEnabled = Convert.ToBoolean(propertyValue);
                        break;
                    case FeatureProperty.WakeOnLowBatteryEnabled:
                        anOptions.WakeOnLowBattery = Convert.ToBoolean(propertyValue);
                        break;
                    default:
                        return null!;
                }
            }
            catch (Exception)
            {
                // Ignored
                return null!;
            }

            // Reached only after a handled property was set successfully.
            return anOptions;
        }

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
            // Passes the class default of 15 to the validator as the fallback for an out-of-range
            // percentage.
            LowBatteryRemainingPercentageLimit = OptionsValidator.NormalizePercentageOption(LowBatteryRemainingPercentageLimit, DEFAULT_LOW_BATTERY_REMAINING_PERCENTAGE_LIMIT);
        }

        /// <summary>
        /// All four properties are value types, so the copy shares no state with the original.
        /// </summary>
        public object Clone()
        {
            Options result = new Options()
            {
                WOAEnabled = WOAEnabled,
                WakeOnLowBattery = WakeOnLowBattery,
                LowBatteryRemainingPercentageLimit = LowBatteryRemainingPercentageLimit,
                EnableWakeWithExternalMonitor = EnableWakeWithExternalMonitor,
            };

            return result;
        }

        /// <summary>
        /// Two Options are equal only when all four settings match, which lets change detection
        /// compare whole option sets.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return obj is Options options &&
                   WOAEnabled == options.WOAEnabled &&
                   WakeOnLowBattery == options.WakeOnLowBattery &&
                   LowBatteryRemainingPercentageLimit == options.LowBatteryRemainingPercentageLimit &&
                   EnableWakeWithExternalMonitor == options.EnableWakeWithExternalMonitor;
        }

        /// <summary>
        /// Hashes the same four properties that Equals compares, so equal instances hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(WOAEnabled, WakeOnLowBattery, LowBatteryRemainingPercentageLimit, EnableWakeWithExternalMonitor);
        }
    }
    const int DEFAULT_LOW_BATTERY_REMAINING_PERCENTAGE_LIMIT = 15;
    
    private readonly ILogger<WakeOnApproachFeature> logger;
    private readonly ILoggerFactory loggerFactory;
    /// <summary>
    /// Read through GetConfig each time a decision is made, so OkToWake always sees the latest
    /// stored settings.
    /// </summary>
    private readonly IConfigProvider<Options> options;
    private readonly IEventSource<EnableDisableChangeEvent> enableDisableEventSource;
    private readonly IEventSource<Intel.Cst.Core.SensorEvent.ConnectedStandbyEvent> connectedStandbyEventSource;
    private readonly IEventSource<ExternalMonitorEvent> externalMonitorEventSource;
    private readonly IEventSource<OsPowerSourceChangeEvent> osPowerSourceChangeEventSource;
    private readonly IEventSource<Intel.Cst.Core.SensorEvent.BatteryPercentageEvent> batteryPercentageEventSource;
    private readonly IEventSource<WakeOnApproachEvent> wakeOnApproachEventSource;
    private readonly IEventSource<BiometricPresenceSensorChangeEvent> sensorChangeEventSource;
    private readonly IEventSource<HardwareCapabilityAvailableEvent<SensorCapabilities>> sensorCapabilityEventSource;
    private readonly IEventSource<OsSensingActiveEvent> osSensingActiveEventSource;
    private readonly IConfigProvider<AppOptions> appOptions;
    
    private readonly IWakeOnApproachActor actor;
    /// <summary>
    /// Shared state object that the handlers write into (power state, battery percentage, active
    /// sensor and source, presence capability, enable flags); it is exposed to the base class
    /// through CurrentState.
    /// </summary>
    private readonly WakeOnApproachFeatureState currentState;

    //Feature state variables.
    private bool cstEnabled = true;
    /// <summary>
    /// These flags, like the state object, are changed by the handlers under stateLock; each
    /// handler compares the incoming value with the stored one and acts only on a real change.
    /// </summary>
    private bool externalMonitorConnected = false;
    private bool inConnectedStandby = false;
    /// <summary>
    /// Cleared on each entry into connected standby and set once a wake notification has been sent,
    /// so at most one notification goes out per standby period.
    /// </summary>
    private bool isWoaNotificationSent = false;
    private bool isHupEnabled = false;
    /// <summary>
    /// Assumed true until the sensor capability event reports otherwise.
    /// </summary>
    private bool presenceCapable = true;
    /// <summary>
    /// Binary semaphore that serializes every read-modify-refresh sequence across handlers;
    /// RefreshWakeOnApproach and RefreshSensorSubscription expect the caller to hold it.
    /// </summary>
    private readonly SemaphoreSlim stateLock = new(1, 1);
    private CancellationToken serviceShutdownToken; // Save this token seperately so the processing methods can use it.

    public WakeOnApproachFeature(ILoggerFactory loggerFactory,
        IConfigProvider<Options> options,
        IEventSource<EnableDisableChangeEvent> enableDisableEventSource,
        IEventSource<ConnectedStandbyEvent> connectedStandbyEventSource,
        IEventSource<ExternalMonitorEvent> externalMonitorEventSource,
        IEventSource<OsPowerSourceChangeEvent> osPowerSourceChangeEventSource,
        IEventSource<BatteryPercentageEvent> batteryPercentageEventSource,
        IEventSource<WakeOnApproachEvent> wakeOnApproachEventSource,
        IEventSource<BiometricPresenceSensorChangeEvent> sensorChangeEventSource,
        IEventSource<HardwareCapabilityAvailableEvent<SensorCapabilities>> sensorCapabilityEventSource,
        IEventSource<OsSensingActiveEvent> osSensingActiveEventSource,
        IWakeOnApproachActor actor,
        IConfigProvider<AppOptions> appOptions)
    {
        this.loggerFactory = loggerFactory;
        logger = loggerFactory.CreateLogger<WakeOnApproachFeature>();
        this.options = options;
        this.enableDisableEventSource = enableDisableEventSource;
        this.connectedStandbyEventSource = connectedStandbyEventSource;
        this.externalMonitorEventSource = externalMonitorEventSource;
        this.osPowerSourceChangeEventSource = osPowerSourceChangeEventSource;
        this.batteryPercentageEventSource = batteryPercentageEventSource;
        this.wakeOnApproachEventSource = wakeOnApproachEventSource;
        this.sensorChangeEventSource = sensorChangeEventSource;
        this.sensorCapabilityEventSource = sensorCapabilityEventSource;
        this.osSensingActiveEventSource = osSensingActiveEventSource;
        this.actor = actor;
        // The state object is handed ReportFeatureStateChanged as its callback, which lets it
        // report changes made through its properties.
        this.currentState = new WakeOnApproachFeatureState(loggerFactory, ReportFeatureStateChanged);
        this.appOptions = appOptions;
    }

    protected override IFeatureState CurrentState => currentState;

    /// <summary>
    /// Handlers that stay subscribed for the whole run, whatever the feature's enabled state. The
    /// wake-notification handler is not here; it is added by HandleAppOptionsChange.
    /// </summary>
    private async Task RegisterPersistentEventSources()
    {
        await externalMonitorEventSource.RegisterEventHandler(HandleExternalMonitor);
        await connectedStandbyEventSource.RegisterEventHandler(HandleConnectedStandby);
        await batteryPercentageEventSource.RegisterEventHandler(HandleBatteryPercentage);
        await osPowerSourceChangeEventSource.RegisterEventHandler(HandleOsPowerSource);
        await enableDisableEventSource.RegisterEventHandler(HandleCstEnableDisable);
        await osSensingActiveEventSource.RegisterEventHandler(HandleOsSensingActiveChanged);
    }

    private async Task UnregisterPersistentEventSources()
    {
        await externalMonitorEventSource.UnregisterEventHandler(HandleExternalMonitor);
        await connectedStandbyEventSource.UnregisterEventHandler(HandleConnectedStandby);
        await batteryPercentageEventSource.UnregisterEventHandler(HandleBatteryPercentage);
        await osPowerSourceChangeEventSource.UnregisterEventHandler(HandleOsPowerSource);
        await enableDisableEventSource.UnregisterEventHandler(HandleCstEnableDisable);
        // Also removes the wake-notification handler, because HandleAppOptionsChange may have
        // registered it and nothing else removes it on shutdown.
        await wakeOnApproachEventSource.UnregisterEventHandler(HandleWakeOnApproachNotification);
        await osSensingActiveEventSource.UnregisterEventHandler(HandleOsSensingActiveChanged);
    }

    /// <summary>
    /// Sensor-related handlers, subscribed only while RefreshSensorSubscription finds the feature
    /// allowed to run.
    /// </summary>
    private async Task RegisterEventSources()
    {
        await sensorChangeEventSource.RegisterEventHandler(HandleSensorChange);
        await sensorCapabilityEventSource.RegisterEventHandler(HandleSensorCapabilities);
    }

    private async Task UnregisterEventSources()
    {
        await sensorChangeEventSource.UnregisterEventHandler(HandleSensorChange);
        await sensorCapabilityEventSource.UnregisterEventHandler(HandleSensorCapabilities);
        // Unsubscribing also resets the sensor view, so a stale active sensor is not kept once
        // updates stop arriving.
        ResetState();
    }

    private void ResetState()
    {
        currentState.ActiveSensor = BiometricPresenceSensor.Invalid;
        // Reported presence capability is the hardware capability masked by the OS sensing flag:
        // capable hardware with isHupEnabled true is reported as not capable.
        currentState.PresenceCapable = presenceCapable && !isHupEnabled;
    }

    /// <summary>
    /// Decides whether the sensor handlers should be attached, from cstEnabled, the WOAEnabled
    /// option and isHupEnabled. Errors are logged rather than thrown, so the caller still goes on
    /// to RefreshWakeOnApproach.
    /// </summary>
    private async Task RefreshSensorSubscription(Options currentOptions, CancellationToken cancellationToken)
    {
        try
        {
            if (cstEnabled && currentOptions.WOAEnabled && !isHupEnabled)
            {
                this.logger.LogTrace($"{nameof(WakeOnApproachFeature)}.{nameof(RefreshSensorSubscription)}() OK to subscribe to event sources - registering (if not registered).");
                await RegisterEventSources();
                // In this branch isHupEnabled is false, so this stores presenceCapable as it
                // stands.
                currentState.PresenceCapable = presenceCapable && !isHupEnabled;
            }
            else
            {
                this.logger.LogTrace($"{nameof(WakeOnApproachFeature)}.{nameof(RefreshSensorSubscription)}() Not OK to subscribe event sources - unregistering (if registered).");
                await UnregisterEventSources();
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "{ClassName}.{MethodName}() Error refreshing sensor subscription: {Exception}",
                nameof(WakeOnApproachFeature), nameof(RefreshSensorSubscription), e);
        }
    }
    
    /// <summary>
    /// Startup order matters. The token is saved first, persistent handlers are registered next,
    /// then the options listeners, the initial state report, and a locked first refresh. After that
    /// the method waits on the token. On exit, every handler is removed and wake is disabled
    /// whatever the reason for stopping.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        this.logger.LogTrace($"{nameof(WakeOnApproachFeature)}.{nameof(ExecuteAsync)}() started.");
        // Stored before any handler is registered, because the handlers wait on stateLock with
        // this token and would otherwise use a default token.
        serviceShutdownToken = stoppingToken; // Save this token for use by the rest of the feature.
        
        try
        {
            // Always register to receive events whenever this service is running.
            await RegisterPersistentEventSources();

            // The using blocks keep both change listeners and their callbacks alive only for as
            // long as the wait on stoppingToken below lasts.
            using (CallbackContainer callbackContainer = new CallbackContainer(loggerFactory))
            {
                using ISubscription<Options> optionsSubscription = options.GetChangeListener();
                using ISubscription<AppOptions> appOptionsSubscription = appOptions.GetChangeListener();

                // Application options control whether the wake-notification handler is attached;
                // feature options drive the enable/disable decision.
                callbackContainer.AddCallback(appOptionsSubscription.Reader, HandleAppOptionsChange);
                callbackContainer.AddCallback(optionsSubscription.Reader, HandleOptionsChange);

                this.logger.LogTrace($"{nameof(WakeOnApproachFeature)}.{nameof(ExecuteAsync)}() initialization complete.");
                // Reports the state before any refresh, so a starting state is published even if
                // the first refresh fails.
                await ReportFeatureStateChanged();
                this.logger.LogTrace($"{nameof(WakeOnApproachFeature)}.{nameof(ExecuteAsync)}() Sent initial WakeOnApproach state.");

                // Taken because event handlers registered above may already be running and
                // changing the same fields.
                await stateLock.WaitAsync(stoppingToken);
                try
                {
                    await RefreshSensorSubscription(options.GetConfig(), stoppingToken);
                    await RefreshWakeOnApproach(stoppingToken);
                }
                finally
                {
                    stateLock.Release();
                }

                // Keeps the method, and so the listeners created above, alive until the service
                // stops.
                await stoppingToken;
            }
        }
        catch (OperationCanceledException)
        {
            // Ignore this exception because we expect it to be thrown.
        }
        catch (Exception e)
        {
            logger.LogError(e, "{ClassName}.{MethodName}() Error starting WOA: {Exception}", nameof(WakeOnApproachFeature), nameof(ExecuteAsync), e);
            throw;
        }
        finally
        {
            // Sensor handlers are removed before the persistent ones, and UnregisterEventSources
            // also resets the sensor state.
            await UnregisterEventSources();
            await UnregisterPersistentEventSources();

            // Try to disable WOA another time, just to be sure we exit in the correct state.
            this.logger.LogTrace($"{nameof(WakeOnApproachFeature)}.{nameof(RefreshWakeOnApproach)}() Disabling WOA for shutdown...");
            try
            {
                // Done outside the lock as a final step so the feature does not leave
                // wake-on-approach on after it stops; a failure here is only logged.
                await actor.DisableWakeOnApproach(stoppingToken);
            }
            catch (Exception e)
            {
                logger.LogError(e, "{ClassName}.{MethodName} Unable to disable WOA on shutdown! Exception: {Exception}", nameof(WakeOnApproachFeature), nameof(ExecuteAsync), e);
            }
            this.logger.LogTrace($"{nameof(WakeOnApproachFeature)}.{nameof(ExecuteAsync)}() stopped!");
        }
    }

    /// <summary>
    /// Called by the callback container whenever feature options change; it updates the state
    /// object and re-runs both refresh steps under the lock.
    /// </summary>
    private async Task HandleOptionsChange(Options newOptions, CancellationToken stoppingToken)
    {
        try
        {
            logger.LogTrace("{ClassName}.{MethodName}() Got options change! Should I still be enabled? {Enabled}", nameof(WakeOnApproachFeature), nameof(HandleOptionsChange), newOptions.WOAEnabled);

            // Set before the lock is taken, so the state object reflects the new enabled flag even
            // while another handler holds the lock.
            currentState.FeatureEnabled = newOptions.WOAEnabled;

            await stateLock.WaitAsync(stoppingToken);
            try
            {
                currentState.WakeOnLowBattery = newOptions.WakeOnLowBattery;
                // The limit is expected to be non-negative here, because a negative int wraps in
                // the uint cast; -1 would become 4294967295.
                currentState.LowBatteryRemainingPercentageLimit = (uint)newOptions.LowBatteryRemainingPercentageLimit;
                await RefreshSensorSubscription(options.GetConfig(), stoppingToken);
                await RefreshWakeOnApproach(stoppingToken);
            }
            finally
            {
                stateLock.Release();
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "{ClassName}.{MethodName}() Error handling options change: {Exception}", nameof(WakeOnApproachFeature), nameof(HandleOptionsChange), e);
        }
    }

    /// <summary>
    /// Event-source entry point. It drops null events and logs failures, because an async void
    /// method has no caller to rethrow to.
    /// </summary>
    private async void HandleExternalMonitor(object? sender, ExternalMonitorEvent evt)
    {
        if (evt is null)
        {
            return; // previous event wasn't handled
        }

        try
        {
            await HandleExternalMonitor(evt);
        }
        catch (Exception e)
        {
            logger.LogError(e, "{ClassName}.{MethodName}({Event}) Error handling external monitor event: {Exception}", nameof(WakeOnApproachFeature), nameof(HandleExternalMonitor), evt, e);
        }
    }

    /// <summary>
    /// A repeated event with the same monitor state changes nothing and triggers no refresh.
    /// </summary>
    internal async Task HandleExternalMonitor(ExternalMonitorEvent externalMonitorEvent)
    {
        logger.LogTrace("{ClassName}.{MethodName}({Event}) started.", nameof(WakeOnApproachFeature), nameof(HandleExternalMonitor),
            externalMonitorEvent);
        await stateLock.WaitAsync(serviceShutdownToken);
        try
        {
            // The pattern copies the stored flag into a local that shadows the currentState field
            // name only inside this condition.
            if (externalMonitorConnected is var currentState && currentState != externalMonitorEvent.hasExternalMonitor)
            {
                externalMonitorConnected = externalMonitorEvent.hasExternalMonitor;
                logger.LogTrace("{ClassName}.{MethodName}() Got new external monitor state: {MonitorConnected}", nameof(WakeOnApproachFeature), nameof(HandleExternalMonitor), externalMonitorConnected);

                await RefreshWakeOnApproach(serviceShutdownToken);
            }
        }
        finally
        {
            stateLock.Release();
        }
    }
    
    private async void HandleOsPowerSource(object? sender, OsPowerSourceChangeEvent evt)
    {
        if (evt is null)
        {
            return; // previous event wasn't processed
        }

        try
        {
            await HandleOsPowerSource(evt);
        }
        catch (Exception e)
        {
            logger.LogError(e, "{ClassName}.{MethodName}({Event}) Error handling power source change: {Exception}", nameof(WakeOnApproachFeature), nameof(HandleOsPowerSource), evt, e);
        }
    }

    /// <summary>
    /// Only a change of power source triggers a refresh; repeated reports of the same source are
    /// ignored.
    /// </summary>
    internal async Task HandleOsPowerSource(OsPowerSourceChangeEvent powerSourceChangeEvent)
    {
        logger.LogTrace("{ClassName}.{MethodName}({Event}) started.", nameof(WakeOnApproachFeature), nameof(HandleOsPowerSource), powerSourceChangeEvent);
        await stateLock.WaitAsync(serviceShutdownToken);
        try
        {
            // Only act if the power source is different.
            if (currentState.PowerState != powerSourceChangeEvent.state)
            {
                logger.LogTrace("{ClassName}.{MethodName}() Got new os power state: {State}", nameof(WakeOnApproachFeature), nameof(HandleOsPowerSource), powerSourceChangeEvent.state);

                // Updating the power source can change OkToWake's result, because the low-battery
                // check applies only on DC power.
                currentState.PowerState = powerSourceChangeEvent.state;
                logger.LogTrace("{ClassName}.{MethodName}() Current WOA feature capability is {Capable}", nameof(WakeOnApproachFeature), nameof(HandleOsPowerSource),
                    currentState.FeatureCapable);

                await RefreshWakeOnApproach(serviceShutdownToken);
            }
        }
        finally
        {
            stateLock.Release();
        }
    }

    private async void HandleBatteryPercentage(object? sender, BatteryPercentageEvent percentageEvent)
    {
        if (percentageEvent is null)
        {
            return; // Previous event wasn't handled
        }

        try
        {
            await HandleBatteryPercentage(percentageEvent);
        }
        catch (Exception e)
        {
            logger.LogError(e, "{ClassName}.{MethodName}({PercentageEvent}) Error handling battery percentage change: {Exception}", nameof(WakeOnApproachFeature), nameof(HandleBatteryPercentage), percentageEvent, e);   
        }
    }

    /// <summary>
    /// The new percentage is always stored, but a refresh runs only on DC power, because OkToWake
    /// ignores battery level otherwise. A later switch to DC is handled by HandleOsPowerSource,
    /// which refreshes using the percentage stored here.
    /// </summary>
    internal async Task HandleBatteryPercentage(BatteryPercentageEvent percentageEvent)
    {
        logger.LogTrace("{ClassName}.{MethodName}({PercentageEvent}) started.", nameof(WakeOnApproachFeature), nameof(HandleBatteryPercentage), percentageEvent);
        await stateLock.WaitAsync(serviceShutdownToken);
        try
        {
            if (currentState.BatteryPercentage != percentageEvent.newPercentage)
            {
                logger.LogTrace("{ClassName}.{MethodName}() Got new battery percentage: {Percentage}", nameof(WakeOnApproachFeature), nameof(HandleBatteryPercentage), percentageEvent.newPercentage);

                currentState.BatteryPercentage = percentageEvent.newPercentage;
                // An unknown power state goes through GetValueOrDefault, so it counts as DC only
                // if DC is the enum's default value.
                if (currentState.PowerState.GetValueOrDefault() != OsPowerSourceChangeEvent.PowerSource.DC)
                {
                    logger.LogTrace($"{nameof(WakeOnApproachFeature)}.{nameof(HandleBatteryPercentage)}() Received battery percentage change but system is charging!");
                    return;
                }
                await RefreshWakeOnApproach(serviceShutdownToken);
            }
        }
        finally
        {
            stateLock.Release();
        }
    }

    private async void HandleConnectedStandby(object? sender, ConnectedStandbyEvent connectedStandbyEvent)
    {
        if (connectedStandbyEvent is null)
        {
            return; // Previous event wasn't handled
        }
        
        try
        {
            await HandleConnectedStandby(connectedStandbyEvent);
        }
        catch (Exception e)
        {
            logger.LogError(e, "{ClassName}.{MethodName}() Failed to handle connected standby event: {Exception}", nameof(WakeOnApproachFeature), nameof(HandleConnectedStandby), e);
        }
    }

    /// <summary>
    /// On entry into standby the notification flag is cleared and the refresh below is deferred,
    /// because inConnectedStandby is already true. On exit the refresh applies whatever state built
    /// up during standby, so the effective enable or disable happens when standby ends.
    /// </summary>
    internal async Task HandleConnectedStandby(ConnectedStandbyEvent connectedStandbyEvent)
    {
        logger.LogTrace("{ClassName}.{MethodName}({Event}) started.", nameof(WakeOnApproachFeature), nameof(HandleConnectedStandby), connectedStandbyEvent);
        await stateLock.WaitAsync(serviceShutdownToken);
        try
        {
            if (inConnectedStandby != connectedStandbyEvent.enteredConnectedStandby)
            {
                // Stored before the refresh so RefreshWakeOnApproach sees the new standby state.
                inConnectedStandby = connectedStandbyEvent.enteredConnectedStandby;
                // Every time we enter CS, we want to send a notification.
                if (inConnectedStandby)
                {
                    isWoaNotificationSent = false;
                }
                await RefreshWakeOnApproach(serviceShutdownToken);
            }
        }
        finally
        {
            stateLock.Release();
        }
    }

    private async void HandleCstEnableDisable(object? sender, EnableDisableChangeEvent changeEvent)
    {
        if (changeEvent is null)
        {
            return; //Previous event wasn't handled, should never happen.
        }
        try
        {
            await HandleCstEnableDisable(changeEvent);
        }
        catch (Exception e)
        {
            logger.LogError(e, "{ClassName}.{MethodName}({Event}) Error updating enable/disable status! {Exception}", nameof(WakeOnApproachFeature), nameof(HandleCstEnableDisable), changeEvent, e);
        }
    }

    /// <summary>
    /// A change of the global cstEnabled flag affects both the sensor subscription and the wake
    /// decision, so both are refreshed in that order.
    /// </summary>
    internal async Task HandleCstEnableDisable(EnableDisableChangeEvent changeEvent)
    {
        logger.LogTrace("{ClassName}.{MethodName}({Event}) Started...", nameof(WakeOnApproachFeature), nameof(HandleCstEnableDisable), changeEvent.CstEnabled);
        await stateLock.WaitAsync(serviceShutdownToken);
        try
        {
            if (cstEnabled != changeEvent.CstEnabled)
            {
                cstEnabled = changeEvent.CstEnabled;
                // The subscription is refreshed first so that, when the feature is turned off,
                // sensor handlers are removed and the sensor state is reset before the wake
                // decision.
                await RefreshSensorSubscription(options.GetConfig(), serviceShutdownToken);
                await RefreshWakeOnApproach(serviceShutdownToken);
            }
        }
        finally
        {
            stateLock.Release();
        }
    }
    
    /// <summary>
    /// Sends a wake notification for the first wake-on-approach event after entering connected
    /// standby, or after startup, and skips later ones.
    /// </summary>
    private async void HandleWakeOnApproachNotification(object? sender, WakeOnApproachEvent evt)
    {
        try
        {
            await stateLock.WaitAsync(serviceShutdownToken);
            try
            {
                if (!isWoaNotificationSent)
                {
                    await actor.SendWakeNotification(serviceShutdownToken);
                    // The flag is set only after a successful send, so if SendWakeNotification
                    // throws, the next event tries again.
                    isWoaNotificationSent = true;
                }
            }
            finally
            {
                stateLock.Release();
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "{ClassName}.{MethodName}() Error sending wake notification: {Exception}", nameof(WakeOnApproachFeature), nameof(HandleWakeOnApproachNotification), e);
        }
    }
    /// <summary>
    /// Waking requires cstEnabled, the WOAEnabled option, isHupEnabled false and the biometric
    /// presence sensor as the active source. With an external monitor attached,
    /// EnableWakeWithExternalMonitor must also be set. On DC with WakeOnLowBattery off, the battery
    /// must be at or above the limit. With the default limit of 15, 14 percent gives false, 15
    /// gives true, and an unknown level gives false.
    /// </summary>
    private bool OkToWake()
    {
        var currentOptions = this.options.GetConfig();
        if (cstEnabled &&
            currentOptions.WOAEnabled &&
            !isHupEnabled &&
            currentState.ActiveSensorSource == SensorSource.INTEL_BIOMETRIC_PRESENCE)
        {
            //Check external monitor stuff.
            if (!externalMonitorConnected || currentOptions.EnableWakeWithExternalMonitor)
            {
                //Check power stuff
                if (currentState.PowerState.GetValueOrDefault() == OsPowerSourceChangeEvent.PowerSource.DC && !currentOptions.WakeOnLowBattery)
                {
                    //Check battery % low 
                    if (currentState.BatteryPercentage is not null)
                    {
                        //Select case on battery % low or not
                        return currentState.BatteryPercentage >= currentOptions.LowBatteryRemainingPercentageLimit;
                    }
                    else
                    {
                        return false; // Battery level unknown.
                    }
                }
                else
                {
                    return true; // OK to wake on AC power or when waking on low battery is allowed
                }
            }
        }
        return false;//Some unmet wake condition.
    }
    /// <summary>
    /// Callers must hold stateLock. Outside connected standby, it enables or disables wake to match
    /// OkToWake every time, without comparing to the previous result.
    /// </summary>
    private async Task RefreshWakeOnApproach(CancellationToken stoppingToken)
    {
        // During connected standby the actor is left as it was; HandleConnectedStandby calls back
        // in here when standby ends.
        if (!inConnectedStandby)
        {
            if (OkToWake())
            {
                logger.LogTrace($"{nameof(WakeOnApproachFeature)}.{nameof(RefreshWakeOnApproach)}() Refreshing WOA: ok to enable!");
                await actor.EnableWakeOnApproach(stoppingToken);
            }
            else
            {
                logger.LogTrace($"{nameof(WakeOnApproachFeature)}.{nameof(RefreshWakeOnApproach)}() Refreshing WOA: not ok to enable!");
                await actor.DisableWakeOnApproach(stoppingToken);
            }
        }
        else
        {
            logger.LogTrace($"{nameof(WakeOnApproachFeature)}.{nameof(RefreshWakeOnApproach)}() Deferring the refresh of wake state - currently in CS.");
        }
    }
    
    /// <summary>
    /// Event-source entry point for presence-sensor changes. Null events are dropped and exceptions
    /// are logged.
    /// </summary>
    private async void HandleSensorChange(object? sender, BiometricPresenceSensorChangeEvent evt)
    {
        if (evt is null)
        {
            return; // Previous event wasn't handled
        }

        try
        {
            await HandleSensorChange(evt);
        }
        catch (Exception e)
        {
            logger.LogError(e, "{ClassName}.{MethodName}() Error handling sensor change: {Exception}", nameof(WakeOnApproachFeature), nameof(HandleSensorChange), e);
        }
    }

    /// <summary>
    /// Records the reported sensor and its source. A change in either can flip the OkToWake source
    /// check, so it triggers a refresh.
    /// </summary>
    internal async Task HandleSensorChange(BiometricPresenceSensorChangeEvent evt)
    {
        await stateLock.WaitAsync(serviceShutdownToken);
        try {
            logger.LogTrace("{ClassName}.{MethodName}({Sensor}, {Source}) started", nameof(WakeOnApproachFeature), nameof(HandleSensorChange), evt.sensor, evt.Source);
            // A change in either the sensor or its source counts, because OkToWake checks only the
            // source, while the state object tracks both.
            if (currentState.ActiveSensor != evt.sensor || currentState.ActiveSensorSource != evt.Source)
            {
                currentState.ActiveSensor = evt.sensor;
                currentState.ActiveSensorSource = evt.Source;

                logger.LogTrace("{WakeOnApproachFeatureName}.{HandleSensorChangeName}({EvtSensor}) Current WOA feature capability is {CurrentStateFeatureCapable}",
                    nameof(WakeOnApproachFeature), nameof(HandleSensorChange), evt.sensor, currentState.FeatureCapable);

                await RefreshWakeOnApproach(serviceShutdownToken);
            }
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// Attaches the wake-notification handler while the application options allow biometric
    /// presence events, and detaches it otherwise. This runs on each application options change,
    /// including a possible repeat of the current choice.
    /// </summary>
    private async Task HandleAppOptionsChange(AppOptions newOptions, CancellationToken stoppingToken)
    {
        logger.LogTrace($"{nameof(WakeOnApproachFeature)}.{nameof(HandleOptionsChange)}() An options change event was detected.");
        try
        {
            if (newOptions.OkToSubscribeToEvent(Client.EventType.BiometricPresence))
            {
                await this.wakeOnApproachEventSource.RegisterEventHandler(HandleWakeOnApproachNotification);
            }
            else
            {
                await this.wakeOnApproachEventSource.UnregisterEventHandler(HandleWakeOnApproachNotification);
            }
        }
        catch (Exception e)
        {
            this.logger.LogError(e, "{ClassName}.{MethodName}() Unable to handle options change. Exception: {Exception}",
                nameof(WakeOnApproachFeature), nameof(HandleOptionsChange), e);
        }
    }

    /// <summary>
    /// Records the hardware presence capability from the first event that carries a capability,
    /// then unsubscribes itself. The value takes effect the next time RefreshSensorSubscription or
    /// ResetState copies it into the state object.
    /// </summary>
    private void HandleSensorCapabilities(object? sender, HardwareCapabilityAvailableEvent<SensorCapabilities>? evt)
    {
        if (evt?.Capability is null)
        {
            return; // Previous event wasn't handled
        }
        
        try
        {
            // Written without taking stateLock; readers pick it up on their next refresh.
            presenceCapable = evt.Capability.PresenceCapable;
            // Only process this once
            sensorCapabilityEventSource.UnregisterEventHandler(HandleSensorCapabilities);
            logger?.LogTrace("{ClassName}.{MethodName}() System {Capable} presence capable", nameof(WakeOnApproachFeature), nameof(HandleSensorCapabilities), evt.Capability.PresenceCapable ? "is" : "is not");
        }
        catch (Exception e)
        {
            logger?.LogError(e, "{ClassName}.{MethodName}() Unable to handle capability change. Exception: {Exception}", nameof(WakeOnApproachFeature), nameof(HandleSensorCapabilities), e);
        }
    }

    /// <summary>
    /// Updates isHupEnabled from the OS sensing event, then re-runs both refresh steps under the
    /// lock. When the flag is true, sensor handlers are removed and OkToWake returns false, so wake
    /// gets disabled.
    /// </summary>
    private async void HandleOsSensingActiveChanged(object? sender, OsSensingActiveEvent evt)
    {
        if (evt is null)
        {
            return; // Previous event wasn't handled
        }
        
        // Set before the lock is taken, so a refresh already running in another handler may see
        // the new value.
        isHupEnabled = evt.isHupEnabled;
        logger?.LogTrace("{ClassName}.{MethodName}() Hup {Enabled} enabled", nameof(WakeOnApproachFeature), nameof(HandleOsSensingActiveChanged), isHupEnabled ? "is" : "is not");

        try
        {
            // If the service is stopping, the wait is cancelled and the method returns without
            // refreshing and without releasing a lock it never took.
            await stateLock.WaitAsync(serviceShutdownToken);
        }
        catch (OperationCanceledException)
        {
            return; // The service is stopping.
        }
        try
        {
            // Subscription first, then the wake decision, matching the order used by the other
            // handlers that can turn sensor input on or off.
            await RefreshSensorSubscription(options.GetConfig(), serviceShutdownToken);
            await RefreshWakeOnApproach(serviceShutdownToken);
        }
        catch (Exception e)
        {
            logger?.LogError(e, "{ClassName}.{MethodName}() Error handling change in HuP conflict detection: {Exception}", nameof(WakeOnApproachFeature), nameof(HandleOsSensingActiveChanged), e);
        }
        finally
        {
            stateLock.Release();
        }
    }
    
}
