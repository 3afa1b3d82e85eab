/*
 * Pauses touch scanning on the panel once the screen is dimmed, and drives an actor that turns
 * that pause on or off. Two modes feed one decision. In legacy mode, adaptive-dimming options,
 * dim-complete and brightness-restore events and biometric sensor changes arrive. In HuP mode,
 * entered when the OS sensing event reports it, screen-state and OS user-presence events are used
 * instead. Each handler takes the single stateLock, updates private flags and then calls
 * RefreshTouchPauseScan, which recomputes the actor call from all flags together. Capability is
 * read once from the panel and combined with the external-sensor flag, and on shutdown a capable
 * feature disables the pause.
 */
using Intel.Cst.Client;
using Intel.Cst.Core.Bus;
using Intel.Cst.Core.Capabilities.Static;
using Intel.Cst.Core.Conf;
using Intel.Cst.Core.EventSource;
using Intel.Cst.Core.Feature;
using Intel.Cst.Core.Feature.Components;
using Intel.Cst.Core.Feature.Components.TouchPauseScan;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Feature;

/// <summary>
/// Runs as a BaseFeature whose ExecuteAsync lives for the whole service lifetime; every handler
/// writes the mutable flags below only while holding stateLock.
/// </summary>
internal class TouchPauseScanFeature : BaseFeature
{
    /// <summary>
    /// Settings for the HuP-mode pause: whether it is enabled and how long the actor waits, in
    /// milliseconds, before pausing; instances are treated as values, copied by Clone and compared
    /// field by field.
    /// </summary>
    public class Options : IFeatureConfig
    {
        /// <summary>
        /// Delay passed to actor.EnableTouchPauseScan in HuP mode; Normalize hands it to the
        /// validator with bounds 0 and 60000 and a fallback of 0.
        /// </summary>
        public int WaitInterval { get; set; }

        /// <summary>
        /// Defaults to true, so a freshly built Options has the HuP pause enabled until
        /// configuration says otherwise.
        /// </summary>
        public bool TouchPauseScanEnabled { get; set; } = true;

        /// <summary>
        /// Copies both fields into a TouchPauseScanFeatures client setting, which is returned as a
        /// FeatureSetting.
        /// </summary>
        public FeatureSetting AsClientFeatureSetting()
        {
            TouchPauseScanFeatures settings = new()
            {
                TouchPauseScanEnabled = this.TouchPauseScanEnabled,
                WaitInterval = this.WaitInterval
            };
            return settings;
        }

        /// <summary>
        /// Returns a changed copy and leaves this instance as it was. Null comes back for a null
        /// value, for any property other than the two handled, or when conversion throws. Example:
        /// TouchPauseScanInterval with the string "1500" gives WaitInterval 1500, and a double 2.5
        /// gives 2 because Convert.ToInt32 rounds half to even. EnableTouchPauseScan with "maybe"
        /// makes Convert.ToBoolean throw, so null is returned.
        /// </summary>
        public IFeatureConfig UpdateOptionFromFeatureProperty(FeatureProperty featureProperty, object propertyValue)
        {
            // Cloning first means every failure path discards only the copy.
            Options updatedOptions = (Options)this.Clone();
            try
            {
                if (propertyValue == null)
                {
                    return null;
                }
                switch (featureProperty)
                {
                    case FeatureProperty.TouchPauseScanInterval:
                        updatedOptions.WaitInterval = Convert.ToInt32(propertyValue);
                        break;
                    case FeatureProperty.EnableTouchPauseScan:
                        updatedOptions.TouchPauseScanEnabled = Convert.ToBoolean(propertyValue);
                        break;
                    default:
                        return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
            return updatedOptions;
        }

        /// <summary>
        /// Brings WaitInterval back within the millisecond bounds declared on the feature, using
        /// the shared validator with 0 as the fallback value.
        /// </summary>
        public void Normalize()
        {
            WaitInterval = OptionsValidator.NormalizeNumericOption(WaitInterval, TouchPauseScanFeature.OPTION_MILLISECOND_MIN,
                TouchPauseScanFeature.OPTION_MILLISECOND_MAX, DEFAULT_TOUCH_PAUSE_SCAN_WAIT_TIME);
        }

        /// <summary>
        /// A field-by-field copy is complete here because both fields are value types.
        /// </summary>
        public object Clone()
        {
            Options newOptions = new()
            {
                TouchPauseScanEnabled = this.TouchPauseScanEnabled,
                WaitInterval = this.WaitInterval
            };
            return newOptions;
        }

        public void SetFromClientFeatureSetting(FeatureSetting settings)
        {
            throw new NotSupportedException();
        }

        public Tuple<bool, String> Validate()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Value equality over both fields, matching GetHashCode below, so two separately built
        /// Options with the same flag and interval compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is Options options &&
                   this.TouchPauseScanEnabled == options.TouchPauseScanEnabled &&
                   this.WaitInterval == options.WaitInterval;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(this.TouchPauseScanEnabled, WaitInterval);
        }
    }

    private readonly ILoggerFactory loggerFactory;
    private readonly ILogger<TouchPauseScanFeature> logger;
    /// <summary>
    /// Legacy source: only its TouchPauseScanEnabled flag is read, by HandleLegacyTpsOptionsChange.
    /// </summary>
    private readonly IConfigProvider<AdaptiveDimmingFeature.Options> adaptiveDimmingOptions;
    /// <summary>
    /// HuP-mode options, read by HandleHupExtensionsOptionsChange.
    /// </summary>
    private readonly IConfigProvider<TouchPauseScanFeature.Options> touchPauseScanHupOptions;
    /// <summary>
    /// The dim-complete, brightness-restore and biometric sources are not registered at startup;
    /// RefreshLegacySensorSubscription adds or removes them as a group.
    /// </summary>
    private readonly IEventSource<DimCompleteEvent> dimCompleteEventSource;
    private readonly IEventSource<BrightnessRestoreEvent> brightnessRestoreEventSource;
    /// <summary>
    /// The handler on this source unregisters itself after the first usable capability, so panel
    /// capability is taken once.
    /// </summary>
    private readonly IEventSource<HardwareCapabilityAvailableEvent<PanelCapabilities>> panelCapabilityEventSource;
    private readonly IEventSource<BiometricPresenceSensorChangeEvent> biometricSensorEventSource;
    /// <summary>
    /// Registered last in ExecuteAsync; its events switch the feature between legacy and HuP mode.
    /// </summary>
    private readonly IEventSource<OsSensingActiveEvent> osSensingActiveEventSource;
    /// <summary>
    /// Subscribed only while HuP mode has reported a dimmed screen.
    /// </summary>
    private readonly IEventSource<OsSensingUserPresenceEvent> osUserPresenceEventSource;
    /// <summary>
    /// Subscribed only while HuP is enabled.
    /// </summary>
    private readonly IEventSource<ScreenStateEvent> screenStateEventSource;
    private readonly ITouchPauseScanActor actor;
    private readonly ITouchPauseScanCapabilityTracker capabilityTracker;
    /// <summary>
    /// Single-entry, non-reentrant lock guarding every flag and actor call. RefreshTouchPauseScan,
    /// RefreshLegacySensorSubscription and RefreshTouchPauseScanCapability never take it themselves
    /// and must be called only by a holder, because a second wait from the holder would block
    /// forever.
    /// </summary>
    private readonly SemaphoreSlim stateLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Captured in ExecuteAsync and passed to every actor call made from handlers; before that it
    /// is the default token.
    /// </summary>
    private CancellationToken serviceShutdownToken;

    /* state for current scan status */
    private readonly TouchPauseScanFeatureState currentState;

    /// <summary>
    /// Exposes the state object built in the constructor; its FeatureCapable flag is set only by
    /// RefreshTouchPauseScanCapability.
    /// </summary>
    protected override IFeatureState CurrentState => currentState;

    /* current state of arguments driving schedule touch scan */
    private bool touchPauseScanPanelCapable = false;
    /// <summary>
    /// Mirrors AdaptiveDimmingFeature.Options.TouchPauseScanEnabled; together with panel capability
    /// and HuP being off, it decides whether the legacy sources are subscribed.
    /// </summary>
    private bool legacyTouchPauseScanEnabled = false;
    /// <summary>
    /// This flag and the wait time below mirror this feature's Options and are used only in HuP
    /// mode.
    /// </summary>
    private bool extensionTouchPauseScanEnabled = false;
    private int extensionTouchPauseScanWaitTime = DEFAULT_TOUCH_PAUSE_SCAN_WAIT_TIME;
    /// <summary>
    /// Set from dim-complete and brightness-restore in legacy mode and from screen-state events in
    /// HuP mode, and cleared on every OS active change.
    /// </summary>
    private bool screenDimmed = false;
    /// <summary>
    /// Blocks capability in RefreshTouchPauseScanCapability and is checked again before enabling
    /// the pause.
    /// </summary>
    private bool externalSensorActive = false;
    private bool isHupEnabled = false;
    /// <summary>
    /// Legacy mode always enables the pause with this zero delay; it is also the Normalize
    /// fallback.
    /// </summary>
    private const int DEFAULT_TOUCH_PAUSE_SCAN_WAIT_TIME = 0;
    /// <summary>
    /// These bounds are used by Options.Normalize.
    /// </summary>
    internal const int OPTION_MILLISECOND_MIN = 0;
    internal const int OPTION_MILLISECOND_MAX = 60000;

    /// <summary>
    /// Only stores dependencies and creates the state object; no event source is touched until
    /// ExecuteAsync runs.
    /// </summary>
    public TouchPauseScanFeature(
        ILoggerFactory loggerFactory,
        IConfigProvider<AdaptiveDimmingFeature.Options> adaptiveDimmingOptions,
        IConfigProvider<TouchPauseScanFeature.Options> options,
        IEventSource<DimCompleteEvent> dimCompleteEventSource,
        IEventSource<BrightnessRestoreEvent> brightnessRestoreEventSource,
        IEventSource<HardwareCapabilityAvailableEvent<PanelCapabilities>> panelCapabilityEventSource,
        IEventSource<BiometricPresenceSensorChangeEvent> biometricSensorEventSource,
        IEventSource<OsSensingActiveEvent> osSensingActiveEventSource,
        IEventSource<OsSensingUserPresenceEvent> osUserPresenceEventSource,
        IEventSource<ScreenStateEvent> screenStateEventSource,
        ITouchPauseScanActor actor,
        ITouchPauseScanCapabilityTracker capabilityTracker)
    {
        this.loggerFactory = loggerFactory;
        this.logger = loggerFactory.CreateLogger<TouchPauseScanFeature>();
        this.adaptiveDimmingOptions = adaptiveDimmingOptions;
        this.touchPauseScanHupOptions = options;
        this.dimCompleteEventSource = dimCompleteEventSource;
        this.brightnessRestoreEventSource = brightnessRestoreEventSource;
        this.biometricSensorEventSource = biometricSensorEventSource;
        this.actor = actor;
        this.capabilityTracker = capabilityTracker;
        this.panelCapabilityEventSource = panelCapabilityEventSource;
        this.osSensingActiveEventSource = osSensingActiveEventSource;
        this.osUserPresenceEventSource = osUserPresenceEventSource;
        this.screenStateEventSource = screenStateEventSource;

        // The state object receives ReportFeatureStateChanged as its callback.
        currentState = new TouchPauseScanFeatureState(this.loggerFactory, ReportFeatureStateChanged);
    }

    /// <summary>
    /// Registers the startup listeners in a fixed order and waits for shutdown. It then unregisters
    /// every handler, including those that may never have been registered, and lifts the pause if
    /// the feature is capable.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            /* initialize */
            logger.LogTrace("TouchPauseScanFeature.ExecuteAsync() started.");

            // Stored before any handler is registered, so that every actor call made by a handler
            // receives the service token.
            serviceShutdownToken = stoppingToken;

            using CallbackContainer callbackContainer = new(this.loggerFactory);
            // These using declarations end with the try block, so both option listeners and their
            // callbacks are disposed before the finally block runs.
            using var legacyOptionsListener = adaptiveDimmingOptions.GetChangeListener();

            /* Register callbacks */
            callbackContainer.AddCallback(legacyOptionsListener.Reader, HandleLegacyTpsOptionsChange);
            using var hupOptionsListener = touchPauseScanHupOptions.GetChangeListener();
            // Each option listener delivers its values to its handler through the callback
            // container.
            callbackContainer.AddCallback(hupOptionsListener.Reader, HandleHupExtensionsOptionsChange);
            await panelCapabilityEventSource.RegisterEventHandler(HandlePanelCapabilities);
            // Runs outside stateLock and before the OS sensing handler exists, so it evaluates the
            // flags as they stand with isHupEnabled still false; HandleOsActiveChanged later
            // repeats the evaluation under the lock for the reported mode.
            await RefreshLegacySensorSubscription();   /* do this before subscribe for os sensing active */
            await osSensingActiveEventSource.RegisterEventHandler(HandleOsActiveChanged);
            logger.LogTrace("TouchPauseScanFeature.ExecuteAsync() initialization complete.");

            /* wait until shutdown */
            await stoppingToken;
        }
        catch (OperationCanceledException)
        {
            /* Ignore this exception */
        }
        catch (RequiredIpfNotAvailableException)
        {
            this.logger.LogDebug("TouchPauseScanFeature.ExecuteAsync() Required minimum version of IPF not installed, not activating feature");
            /* Non-error termination. Ignore this exception. */
        }
        finally
        {
            /* shutdown event handlers */
            logger.LogTrace("TouchPauseScanFeature.ExecuteAsync() stopped.");

            // Handlers are removed before the final actor call, so later events no longer reach
            // the feature once the pause is lifted.
            await panelCapabilityEventSource.UnregisterEventHandler(HandlePanelCapabilities);
            await osSensingActiveEventSource.UnregisterEventHandler(HandleOsActiveChanged);
            await osUserPresenceEventSource.UnregisterEventHandler(HandleOsUserPresenceChanged);
            await screenStateEventSource.UnregisterEventHandler(HandleScreenStateChanged);
            await UnregisterLegacyEventHandlers();

            /* enable touch scan on shutdown */
            if (currentState.FeatureCapable)
            {
                // Waits with CancellationToken.None because stoppingToken may already be cancelled
                // here, which would make a wait on it throw; the actor call uses None for the same
                // reason.
                await stateLock.WaitAsync(CancellationToken.None);
                try
                {
                    // Turning off the pause is the action that the comment above describes as
                    // enabling touch scan.
                    await actor.DisableTouchPauseScan(CancellationToken.None);
                }
                catch (Exception e)
                {
                    logger.LogError(e, "{ClassName}.{MethodName}() Error enabling touch scan on shutdown: {Exception}",
                        nameof(TouchPauseScanFeature), nameof(ExecuteAsync), e);
                }
                finally
                {
                    stateLock.Release();
                }
            }
        }
    }

    /* Handle changes to OS active state */
    private async void HandleOsActiveChanged(object sender, OsSensingActiveEvent? osSensingActiveEvent)
    {
        // Event callbacks are async void, so each wrapper drops null events and logs any exception
        // from its Task overload instead of letting it escape an async void method.
        if (osSensingActiveEvent == null)
        {
            return;
        }

        try
        {
            await HandleOsActiveChanged(osSensingActiveEvent);
        }
        catch (Exception e)
        {
            logger.LogError(e,
                "{ClassName}.{MethodName}() Error handling OS active changed event: {Exception}",
                nameof(TouchPauseScanFeature), nameof(HandleOsActiveChanged), e);
        }
    }

    /// <summary>
    /// Switches mode under the lock. It records the mode, clears screenDimmed, re-evaluates the
    /// legacy subscription, subscribes or unsubscribes screen-state events, and finally recomputes
    /// the pause.
    /// </summary>
    private async Task HandleOsActiveChanged(OsSensingActiveEvent osSensingActiveEvent)
    {
        try
        {
            await stateLock.WaitAsync();
            try
            {
                logger.LogTrace("{ClassName}.{MethodName}({HupEnabled}) Starting...", nameof(TouchPauseScanFeature),
                    nameof(HandleOsActiveChanged), osSensingActiveEvent.isHupEnabled);
                isHupEnabled = osSensingActiveEvent.isHupEnabled;
                // Clearing the flag before the recompute means that, when capable, a mode switch
                // disables the pause until the new mode reports a dim again.
                screenDimmed = false;   /* avoid stale state */
                // Must follow the isHupEnabled update: with HuP on, the legacy dim, restore and
                // biometric sources are dropped.
                await RefreshLegacySensorSubscription();
                if (isHupEnabled)
                {
                    logger.LogTrace("TouchPauseScanFeature.HandleOsActiveChanged() HuP is active, using HuP sources...");
                    await screenStateEventSource.RegisterEventHandler(HandleScreenStateChanged);
                }
                else
                {
                    logger.LogTrace(
                        "TouchPauseScanFeature.HandleOsActiveChanged() HuP is not active, unsubscribing from HuP sources...");
                    await screenStateEventSource.UnregisterEventHandler(HandleScreenStateChanged);
                }
                await RefreshTouchPauseScan();
            }
            finally
            {
                this.stateLock.Release();
            }
        }
        catch (Exception e)
        {
            logger.LogError(e,
                "{ClassName}.{MethodName}() Error handling OS active changed event: {Exception}",
                nameof(TouchPauseScanFeature), nameof(HandleOsActiveChanged), e);
        }
    }

    /* Handle changes to screen state */
    private async void HandleScreenStateChanged(object sender, ScreenStateEvent? screenStateEvent)
    {
        if (screenStateEvent == null)
        {
            return;
        }

        try
        {
            await HandleScreenStateChanged(screenStateEvent);
        }
        catch (Exception e)
        {
            logger.LogError(e,
                "{ClassName}.{MethodName}() Error handling screen state changed event: {Exception}",
                nameof(TouchPauseScanFeature), nameof(HandleScreenStateChanged), e);
        }
    }

    /// <summary>
    /// HuP dimming takes two steps. A dim only sets the flag and starts listening for presence, and
    /// the pause is applied later by HandleOsUserPresenceChanged. Any other screen state clears the
    /// flag, stops presence events and recomputes, which disables the pause when capable.
    /// </summary>
    private async Task HandleScreenStateChanged(ScreenStateEvent screenStateEvent)
    {
        try
        {
            logger.LogTrace("{ClassName}.{MethodName}({Dimmed}) starting", nameof(TouchPauseScanFeature),
                nameof(HandleScreenStateChanged), screenStateEvent.screenState);
            await stateLock.WaitAsync();
            try
            {
                if (screenStateEvent.screenState == ScreenState.SCREEN_DIMMED)
                {
                    this.screenDimmed = true;
                    await osUserPresenceEventSource.RegisterEventHandler(HandleOsUserPresenceChanged);
                }
                else
                {
                    this.screenDimmed = false;
                    await osUserPresenceEventSource.UnregisterEventHandler(HandleOsUserPresenceChanged);
                    await RefreshTouchPauseScan();
                }
            }
            finally
            {
                this.stateLock.Release();
            }
        }
        catch (Exception e)
        {
            logger.LogError(e,
                "{ClassName}.{MethodName}() Error handling screen state changed event: {Exception}",
                nameof(TouchPauseScanFeature), nameof(HandleScreenStateChanged), e);
        }
    }

    /* Handle changes to OS presence */
    private async void HandleOsUserPresenceChanged(object sender, OsSensingUserPresenceEvent? osSensingUserPresenceEvent)
    {
        if (osSensingUserPresenceEvent == null)
        {
            return;
        }

        try
        {
            await HandleOsUserPresenceChanged(osSensingUserPresenceEvent);
        }
        catch (Exception e)
        {
            logger.LogError(e,
                "{ClassName}.{MethodName}() Error handling OS user presence changed event: {Exception}",
                nameof(TouchPauseScanFeature), nameof(HandleOsUserPresenceChanged), e);
        }
    }

    /// <summary>
    /// Acts only when the OS reports the user as not present or unengaged; other presence reports
    /// make no actor call. Example: dimmed, HuP on, extension on with 3000 ms, capable, no external
    /// sensor; a NotPresent report leads to EnableTouchPauseScan(3000).
    /// </summary>
    private async Task HandleOsUserPresenceChanged(OsSensingUserPresenceEvent osSensingUserPresenceEvent)
    {
        try
        {
            await stateLock.WaitAsync();
            try
            {
                logger.LogTrace("{ClassName}.{MethodName}({OsSensingUserPresenceEvent}) started...", nameof(TouchPauseScanFeature),
                    nameof(HandleOsUserPresenceChanged), osSensingUserPresenceEvent);
                if (osSensingUserPresenceEvent.OsSensingUserPresence.presenceLevel == OsPresenceLevel.NotPresent
                    || osSensingUserPresenceEvent.OsSensingUserPresence.engagementLevel == OsEngagementLevel.Unengaged)
                {
                    await RefreshTouchPauseScan();
                }
            }
            finally
            {
                this.stateLock.Release();
            }
        }
        catch (Exception e)
        {
            logger.LogError(e,
                "{ClassName}.{MethodName}() Error handling OS user presence changed event: {Exception}",
                nameof(TouchPauseScanFeature), nameof(HandleOsUserPresenceChanged), e);
        }
    }

    /// <summary>
    /// The three legacy handlers are registered and unregistered together, so dim, restore and
    /// biometric updates are received only as a set.
    /// </summary>
    private async Task RegisterLegacyEventHandlers()
    {
        await dimCompleteEventSource.RegisterEventHandler(HandleDimComplete);
        await brightnessRestoreEventSource.RegisterEventHandler(HandleBrightnessRestore);
        await biometricSensorEventSource.RegisterEventHandler(HandleBiometricSensorChange);
    }

    private async Task UnregisterLegacyEventHandlers()
    {
        await dimCompleteEventSource.UnregisterEventHandler(HandleDimComplete);
        await brightnessRestoreEventSource.UnregisterEventHandler(HandleBrightnessRestore);
        await biometricSensorEventSource.UnregisterEventHandler(HandleBiometricSensorChange);
    }

    /// <summary>
    /// Subscribes the legacy sources only when the panel is capable, legacy TPS is enabled and HuP
    /// is off; any other combination unsubscribes them. Errors are logged at trace level and not
    /// rethrown, so callers go on with their remaining steps.
    /// </summary>
    private async Task RefreshLegacySensorSubscription()
    {
        try
        {
            if (touchPauseScanPanelCapable && legacyTouchPauseScanEnabled && !isHupEnabled)
            {
                logger.LogTrace("TouchPauseScanFeature.RefreshLegacySensorSubscription() OK to subscribe to legacy sensor sources - registering (if not registered)");
                await RegisterLegacyEventHandlers();
            }
            else
            {
                logger.LogTrace("TouchPauseScanFeature.RefreshLegacySensorSubscription() Not OK to subscribe legacy sensor sources - unregistering (if registered)");
                await UnregisterLegacyEventHandlers();
            }
        }
        catch (Exception e)
        {
            logger.LogTrace(e,
                "{ClassName}.{MethodName}() Error refreshing sensor subscription: {Exception}",
                nameof(TouchPauseScanFeature), nameof(RefreshLegacySensorSubscription), e);
        }
    }

    /* update/apply current state */
    private async Task RefreshTouchPauseScan()
    {
        // Central decision from the flags, called with stateLock held. When the feature is not
        // capable, nothing is sent to the actor. When it is capable, dimmed and no external sensor
        // is active, legacy mode enables with delay 0 and HuP mode with the extension wait; if
        // that mode's enable flag is off, no call is made. In every other capable case the pause
        // is disabled. Example: capable, HuP on, extension off, dimmed gives no actor call.
        logger.LogTrace("TouchPauseScanFeature.RefreshTouchPauseScan() Started..");

        /* Refresh feature capability */
        if (this.currentState!.FeatureCapable)
        {
            if (screenDimmed && !externalSensorActive)
            {
                if (!isHupEnabled && legacyTouchPauseScanEnabled)
                {
                    await actor.EnableTouchPauseScan(DEFAULT_TOUCH_PAUSE_SCAN_WAIT_TIME, serviceShutdownToken);
                }
                else if (isHupEnabled && extensionTouchPauseScanEnabled)
                {
                    await actor.EnableTouchPauseScan(extensionTouchPauseScanWaitTime, serviceShutdownToken);
                }
            }
            else
            {
                await actor.DisableTouchPauseScan(serviceShutdownToken);
            }
        }
        else
        {
            logger.LogTrace("TouchPauseScanFeature.RefreshTouchPauseScan() Touch Pause Scan not capable!");
        }
    }

    /* Refresh touch pause scan on events from brightness feature */
    private async void HandleDimComplete(object sender, DimCompleteEvent dimCompleteEvent)
    {
        if (dimCompleteEvent == null)
        {
            return;
        }

        try
        {
            await HandleDimComplete(dimCompleteEvent);
        }
        catch (Exception e)
        {
            logger.LogError(e,
                "{ClassName}.{MethodName}() Error handling dim complete event: {Exception}",
                nameof(TouchPauseScanFeature), nameof(HandleDimComplete), e);
        }
    }

    private async void HandleBrightnessRestore(object sender, BrightnessRestoreEvent restoreEvent)
    {
        if (restoreEvent == null)
        {
            return;
        }

        try
        {
            await HandleBrightnessRestore(restoreEvent);
        }
        catch (Exception e)
        {
            logger.LogError(e,
                "{ClassName}.{MethodName}() Error handling brightness restore event: {Exception}",
                nameof(TouchPauseScanFeature), nameof(HandleBrightnessRestore), e);
        }
    }

    private async void HandlePanelCapabilities(object sender,
        HardwareCapabilityAvailableEvent<PanelCapabilities>? evt)
    {
        // A null event and an event without a Capability are both ignored, so the handler stays
        // registered until a usable capability arrives.
        if (evt?.Capability == null)
        {
            return;
        }

        try
        {
            await HandlePanelCapabilities(evt.Capability);
        }
        catch (Exception e)
        {
            logger.LogError(e, "{ClassName}.{MethodName}() Error handling capabilities: {Exception}",
                nameof(TouchPauseScanFeature), nameof(HandlePanelCapabilities), e);
        }
    }

    /// <summary>
    /// The wrapper awaits this method, and exceptions from it, including actor failures, propagate
    /// to the wrapper. Only dims completed by AdaptiveDimmingActor count; a dim from any other
    /// source is logged and ignored.
    /// </summary>
    public async Task HandleDimComplete(DimCompleteEvent dimCompleteEvent)
    {
        await stateLock.WaitAsync();
        try
        {
            logger.LogTrace("{ClassName}.{MethodName}({Feature}, {DimTarget}) started...",
                nameof(TouchPauseScanFeature), nameof(HandleDimComplete), dimCompleteEvent.SourceFeature,
                dimCompleteEvent.DimTarget);
            if (dimCompleteEvent.SourceFeature == typeof(AdaptiveDimmingActor))
            {
                this.screenDimmed = true;
                await RefreshTouchPauseScan();
            }
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// Mirror of HandleDimComplete: only a restore from AdaptiveDimmingActor clears screenDimmed,
    /// and the recompute then disables the pause when capable.
    /// </summary>
    public async Task HandleBrightnessRestore(BrightnessRestoreEvent restoreEvent)
    {
        await stateLock.WaitAsync();
        try
        {
            logger.LogTrace("{ClassName}.{MethodName}({RestoreEventSourceFeature}) started...",
                nameof(TouchPauseScanFeature), nameof(HandleBrightnessRestore), restoreEvent.SourceFeature);
            if (restoreEvent.SourceFeature == typeof(AdaptiveDimmingActor))
            {
                screenDimmed = false;
                await RefreshTouchPauseScan();
            }
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// Acts only when the legacy flag actually changes, so repeated deliveries of the same value
    /// make no actor calls. The pause is recomputed first, then the legacy sources are subscribed
    /// or dropped to match. A wait cancelled through stoppingToken throws and ends up in the catch
    /// below.
    /// </summary>
    private async Task HandleLegacyTpsOptionsChange(AdaptiveDimmingFeature.Options newOptions,
        CancellationToken stoppingToken)
    {
        try
        {
            await stateLock.WaitAsync(stoppingToken);
            try
            {
                if (this.legacyTouchPauseScanEnabled != newOptions.TouchPauseScanEnabled)
                {
                    legacyTouchPauseScanEnabled = newOptions.TouchPauseScanEnabled;
                    await RefreshTouchPauseScan();
                    await RefreshLegacySensorSubscription();
                }
            }
            finally
            {
                this.stateLock.Release();
            }
        }
        catch (Exception e)
        {
            logger.LogError(e,
                "{ClassName}.{MethodName}() Error handling options change: {Exception}",
                nameof(TouchPauseScanFeature), nameof(HandleLegacyTpsOptionsChange), e);
        }
    }

    /// <summary>
    /// A change to either the enable flag or the wait time triggers a recompute. Example: moving
    /// from 0 to 2000 ms while capable, dimmed and in HuP mode with the pause enabled issues
    /// EnableTouchPauseScan(2000) right away.
    /// </summary>
    private async Task HandleHupExtensionsOptionsChange(TouchPauseScanFeature.Options newOptions,
        CancellationToken stoppingToken)
    {
        try
        {
            await stateLock.WaitAsync(stoppingToken);
            try
            {
                // Log when an extension options change occurs
                logger.LogTrace("{ClassName}.{MethodName}() Got new extension options, TPS is now {EnableStatus} with an activation delay of {DelaySeconds} milliseconds",
                    nameof(TouchPauseScanFeature), nameof(HandleHupExtensionsOptionsChange), newOptions.TouchPauseScanEnabled ? "enabled" : "disabled", newOptions.WaitInterval);
                if ((this.extensionTouchPauseScanEnabled != newOptions.TouchPauseScanEnabled) || (this.extensionTouchPauseScanWaitTime != newOptions.WaitInterval))
                {
                    extensionTouchPauseScanEnabled = newOptions.TouchPauseScanEnabled;
                    extensionTouchPauseScanWaitTime = newOptions.WaitInterval;
                    await RefreshTouchPauseScan();
                }
            }
            finally
            {
                this.stateLock.Release();
            }
        }
        catch (Exception e)
        {
            logger.LogError(e,
                "{ClassName}.{MethodName}() Error handling options change: {Exception}",
                nameof(TouchPauseScanFeature), nameof(HandleHupExtensionsOptionsChange), e);
        }
    }

    /// <summary>
    /// Runs once: it stores the panel flag, removes its own handler so later capability events are
    /// ignored, then recomputes capability, the pause and the legacy subscription.
    /// </summary>
    private async Task HandlePanelCapabilities(PanelCapabilities capabilities)
    {
        await stateLock.WaitAsync();
        try
        {
            this.touchPauseScanPanelCapable = capabilities.TouchPauseScanCapable;
            await panelCapabilityEventSource.UnregisterEventHandler(HandlePanelCapabilities);
            await RefreshTouchPauseScanCapability();
        }
        finally
        {
            stateLock.Release();
        }
    }

    /* Update capability on biometric sensor change */
    private async void HandleBiometricSensorChange(object sender, BiometricPresenceSensorChangeEvent sensorChangeEvent)
    {
        // Does its work inline rather than through a Task overload; the lock wait also sits inside
        // the try, so any failure is logged.
        try
        {
            logger.LogTrace("{ClassName}.{MethodName}({Sensor}) started", nameof(TouchPauseScanFeature),
                nameof(HandleBiometricSensorChange), sensorChangeEvent.sensor);
            await stateLock.WaitAsync();
            try
            {
                bool newState = sensorChangeEvent.sensor.IsExternalSensor();
                // Only a change in whether the sensor is external triggers a capability refresh;
                // repeated reports of the same kind are ignored.
                if (this.externalSensorActive != newState)
                {
                    externalSensorActive = newState;
                    logger.LogTrace("{ClassName}.{MethodName}({Sensor}) State updated to external sensor {Status}", nameof(TouchPauseScanFeature),
                            nameof(HandleBiometricSensorChange), sensorChangeEvent.sensor,
                            externalSensorActive ? "in use" : "not in use");
                    await this.RefreshTouchPauseScanCapability();
                }
            }
            finally
            {
                this.stateLock.Release();
            }
        }
        catch (Exception e)
        {
            logger.LogError(e,
                "{ClassName}.{MethodName}() Error handling sensor change: {Exception}",
                nameof(TouchPauseScanFeature), nameof(HandleBiometricSensorChange), e);
        }
    }

    /// <summary>
    /// Capability means a capable panel with no active external sensor, so a capable panel with an
    /// external sensor in use gives false. The result is reported to the tracker, then the pause
    /// and the legacy subscription are recomputed in that order. Must be called with stateLock
    /// held.
    /// </summary>
    private async Task RefreshTouchPauseScanCapability()
    {
        currentState.FeatureCapable = this.touchPauseScanPanelCapable && !this.externalSensorActive;

        this.capabilityTracker.ReportTouchPauseScanCapabilityChange(currentState.FeatureCapable);

        logger.LogTrace("{ClassName}.{MethodName}() Capable: {TouchPauseScanCapable}",
            nameof(TouchPauseScanFeature), nameof(RefreshTouchPauseScanCapability), currentState.FeatureCapable);
        await RefreshTouchPauseScan();
        await RefreshLegacySensorSubscription();
    }
}
