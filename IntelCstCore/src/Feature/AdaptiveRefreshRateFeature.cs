/*
 * Switches a display panel between full, low and zero refresh rate, depending on how far the
 * screen has been dimmed, and uses one of two event paths to learn that. When OS sensing reports
 * HuP off, dim-complete and brightness-restore events from the adaptive dimming actor supply the
 * brightness target. When HuP is on, screen-state and OS user-presence events set the target
 * instead. Each handler takes stateLock and then calls RefreshAdaptiveRefreshRate, which weighs
 * the panel capabilities, the options for the active path and the stored target to pick ZRR, LRR
 * or disable. Panel capabilities are taken once, and shutdown unregisters the handlers and
 * disables adaptive refresh.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Intel.Cst.Client;
using Intel.Cst.Core.ActionHandler;
using Intel.Cst.Core.Bus;
using Intel.Cst.Core.Capabilities.Static;
using Intel.Cst.Core.Conf;
using Intel.Cst.Core.EventSource;
using Intel.Cst.Core.Feature.Components;
using Intel.Cst.Core.Feature.Components.AdaptiveRefreshRate;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util.MathExtensions;
using Intel.Cst.Core.Util.PowerConfig;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Feature {
class AdaptiveRefreshRateFeature : BaseFeature {
  // Feature
  protected override IFeatureState CurrentState => currentState;
  private readonly ILoggerFactory loggerFactory;
  private readonly ILogger<AdaptiveRefreshRateFeature> logger;
  private readonly IConfigProvider<AdaptiveDimmingFeature.Options> adaptiveDimmingOptions;
  private readonly IConfigProvider<Options> adaptiveRefreshRateHupOptions;
  private readonly IEventSource<DimCompleteEvent> dimCompleteEventSource;
  private readonly IEventSource<BrightnessRestoreEvent> brightnessRestoreEventSource;
  private readonly IEventSource<BrightnessRestoreCompleteEvent> brightnessRestoreCompleteEventSource;
  private readonly IEventSource<HardwareCapabilityAvailableEvent<PanelCapabilities>> panelCapabilityEventSource;
  private readonly IEventSource<OsSensingActiveEvent> osSensingActiveEventSource;
  private readonly IEventSource<OsSensingUserPresenceEvent> osUserPresenceEventSource;
  private readonly IEventSource<ScreenStateEvent> screenStateEventSource;
  private readonly IAdaptiveRefreshRateActor actor;
  private readonly IAdaptiveRefreshCapabilityTracker capabilityTracker;
  private readonly IPowerConfigHelper powerConfigHelper;

  // Feature state
  private readonly SemaphoreSlim stateLock = new SemaphoreSlim(1, 1);
  /// <summary>
  /// Holds the LRR and ZRR capability flags that RefreshAdaptiveRefreshRate and
  /// HandleBrightnessRestoreComplete read, and is exposed through CurrentState.
  /// </summary>
  private readonly AdaptiveRefreshRateFeatureState currentState;
  /// <summary>
  /// Captured in ExecuteAsync and passed to every StartAdaptiveRefreshRate call, so a pending
  /// activation can observe service shutdown.
  /// </summary>
  private CancellationToken serviceShutdownToken;
  /// <summary>
  /// Brightness target of the latest dim. float.MaxValue means no dim is in effect; it fails both
  /// the near-zero test and the at-most-FULL test in RefreshAdaptiveRefreshRate, so a capable panel
  /// gets the disable branch.
  /// </summary>
  private float dimCompleteBrightness = float.MaxValue;
  /// <summary>
  /// Holds (LowRefreshRateEnabled, ZeroRefreshRateEnabled) from the adaptive dimming options and is
  /// used while HuP is off. It starts as (false, false).
  /// </summary>
  private (bool, bool) legacyOptions;
  /// <summary>
  /// Holds (LowRefreshRateEnabled, ZeroRefreshRateEnabled, IgnoreUserPresenceStatus,
  /// OverrideVideoDimLevel, WaitInterval) from this feature's Options and is used while HuP is on.
  /// It reads all false and 0 until the first options delivery.
  /// </summary>
  private (bool, bool, bool, bool, int) extensionOptions;

  // constants
  private const int DEFAULT_WAIT_INTERVAL = 0;
  internal const int OPTION_MILLISECOND_MIN = 0;
  internal const int OPTION_MILLISECOND_MAX = 60000;
  /// <summary>
  /// Tolerance passed to the float comparisons in RefreshAdaptiveRefreshRate.
  /// </summary>
  private const float EPSILON = 0.005f;
  private const float ZERO = 0f;
  /// <summary>
  /// Dim target set on the HuP path when ZRR is off; it fails the zero test but passes the
  /// at-most-FULL test, so LRR is chosen.
  /// </summary>
  private const float HALF = 0.5f;
  private const float FULL = 1f;
  /// <summary>
  /// Activation delay passed to the actor on the legacy path, in place of WaitInterval.
  /// </summary>
  private const int LEGACY_ACTIVATION_DELAY = 0;

  // AD Properties
  private bool isHupEnabled;

  /// <summary>
  /// Only stores the collaborators; no handler is registered until ExecuteAsync runs.
  /// </summary>
  public AdaptiveRefreshRateFeature(ILoggerFactory loggerFactory, IConfigProvider<AdaptiveDimmingFeature.Options> adaptiveDimmingOptions,
      IConfigProvider<Options> options,
      IEventSource<DimCompleteEvent> dimCompleteEventSource,
      IEventSource<BrightnessRestoreEvent> brightnessRestoreEventSource,
      IEventSource<BrightnessRestoreCompleteEvent> brightnessRestoreCompleteEventSource,
      IEventSource<HardwareCapabilityAvailableEvent<PanelCapabilities>> panelCapabilityEventSource,
      IEventSource<OsSensingActiveEvent> osSensingActiveEventSource,
      IEventSource<OsSensingUserPresenceEvent> osUserPresenceEventSource,
      IEventSource<ScreenStateEvent> screenStateEventSource,
      IAdaptiveRefreshRateActor actor,
      IAdaptiveRefreshCapabilityTracker capabilityTracker,
      IPowerConfigHelper powerConfigHelper) {
    this.loggerFactory = loggerFactory;
    logger = loggerFactory.CreateLogger<AdaptiveRefreshRateFeature>();
    this.adaptiveDimmingOptions = adaptiveDimmingOptions;
    this.adaptiveRefreshRateHupOptions = options;
    this.dimCompleteEventSource = dimCompleteEventSource;
    this.brightnessRestoreEventSource = brightnessRestoreEventSource;
    this.brightnessRestoreCompleteEventSource = brightnessRestoreCompleteEventSource;
    this.actor = actor;
    this.capabilityTracker = capabilityTracker;
    this.panelCapabilityEventSource = panelCapabilityEventSource;
    this.osSensingActiveEventSource = osSensingActiveEventSource;
    this.osUserPresenceEventSource = osUserPresenceEventSource;
    this.screenStateEventSource = screenStateEventSource;
    // The state object receives ReportFeatureStateChanged as its change callback.
    currentState = new AdaptiveRefreshRateFeatureState(this.loggerFactory, ReportFeatureStateChanged);
    this.powerConfigHelper = powerConfigHelper;
  }

  /// <summary>
  /// Acts on the first event that carries a capability. It copies the LRR and ZRR flags into
  /// currentState, reports them to the tracker, unregisters itself so later events are ignored, and
  /// re-evaluates the rate. An event with a null capability returns early and leaves the handler
  /// registered.
  /// </summary>
  private async void HandlePanelCapabilities(object? sender, HardwareCapabilityAvailableEvent<PanelCapabilities>? evt) {
    if (evt?.Capability == null) {
      return;
    }

    try {
      // WaitAsync sits before the inner try, so if the wait throws, the finally does not Release a
      // slot that was never taken; every handler below follows this order.
      await stateLock.WaitAsync();
      try {
        currentState.LowRefreshRateCapable = evt.Capability.LowRefreshRateCapable;
        currentState.ZeroRefreshRateCapable = evt.Capability.ZeroRefreshRateCapable;

        capabilityTracker.ReportAdaptiveRefreshCapabilityChange(currentState.LowRefreshRateCapable, currentState.ZeroRefreshRateCapable);
        logger.LogTrace("{ClassName}.{MethodName}() LRR capable: {LowCapable}, ZRR capable: {ZeroCapable}", nameof(AdaptiveRefreshRateFeature), nameof(HandlePanelCapabilities), currentState.LowRefreshRateCapable, currentState.ZeroRefreshRateCapable);

        await panelCapabilityEventSource.UnregisterEventHandler(HandlePanelCapabilities);
        // Applies the dim target and options already recorded against the new capability flags.
        await RefreshAdaptiveRefreshRate();
      } finally {
        _ = stateLock.Release();
      }
    } catch (Exception e) {
      // The outer catch matters because an exception leaving an async void method does not return
      // to the event source that raised it.
      logger.LogError(e, "{ClassName}.{MethodName}() Error handling capabilities: {Exception}", nameof(AdaptiveRefreshRateFeature), nameof(HandlePanelCapabilities), e);
    }
  }
  /// <summary>
  /// Runs for the service lifetime. It records the stopping token, subscribes to both option
  /// sources, registers for panel capabilities and OS sensing state, then waits on stoppingToken.
  /// The dim, restore, screen-state and presence handlers are registered later, by
  /// HandleOsActiveChanged and HandleScreenStateChanged.
  /// </summary>
  protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
    try {
      logger.LogTrace("AdaptiveRefreshRateFeature.ExecuteAsync() started.");
      serviceShutdownToken = stoppingToken;
      using CallbackContainer callbackContainer = new CallbackContainer(loggerFactory);
      using ISubscription<AdaptiveDimmingFeature.Options> legacyOptionsSubscription = adaptiveDimmingOptions.GetChangeListener();
      // Each change read from the subscription's reader is passed to the callback. The container
      // and both subscriptions are disposed when the try block is left, before the cleanup in
      // finally.
      callbackContainer.AddCallback(legacyOptionsSubscription.Reader, HandleLegacyAdaptiveDimmingOptionsChange);
      using ISubscription<Options> optionsSubscription = adaptiveRefreshRateHupOptions.GetChangeListener();
      callbackContainer.AddCallback(optionsSubscription.Reader, HandleHupExtensionsOptionsChange);

      await panelCapabilityEventSource.RegisterEventHandler(HandlePanelCapabilities);
      await osSensingActiveEventSource.RegisterEventHandler(HandleOsActiveChanged);
      logger.LogTrace("AdaptiveRefreshRateFeature.ExecuteAsync() initialization complete.");
      // Holds the method, and with it the using scopes, at this await until stoppingToken
      // completes it.
      await stoppingToken;
    } finally {
      // Cleanup unregisters every handler whether or not it was registered, because the active set
      // depends on the last HuP and screen state; it then drops the panel back to full refresh.
      logger.LogTrace("AdaptiveRefreshRateFeature.ExecuteAsync() stopped.");

      // Clean up all members and subscriptions
      await dimCompleteEventSource.UnregisterEventHandler(HandleDimComplete);
      await brightnessRestoreEventSource.UnregisterEventHandler(HandleBrightnessRestore);
      await brightnessRestoreCompleteEventSource.UnregisterEventHandler(HandleBrightnessRestoreComplete);
      await panelCapabilityEventSource.UnregisterEventHandler(HandlePanelCapabilities);
      await osSensingActiveEventSource.UnregisterEventHandler(HandleOsActiveChanged);
      await osUserPresenceEventSource.UnregisterEventHandler(HandleOsUserPresenceChanged);
      await screenStateEventSource.UnregisterEventHandler(HandleScreenStateChanged);

      // Taken without a token, so the final DisableAdaptiveRefresh waits for any handler still
      // holding the lock instead of racing it.
      await stateLock.WaitAsync();
      try {
        // A failure here is logged only, so shutdown still completes.
        await actor.DisableAdaptiveRefresh();
      } catch (Exception e) {
        logger.LogError(e, "{ClassName}.{MethodName}() Error disabling UBRR on shutdown: {Exception}", nameof(AdaptiveRefreshRateFeature), nameof(ExecuteAsync), e);
      } finally {
        _ = stateLock.Release();
      }
    }
  }

  /// <summary>
  /// Async void adapter for the event source: it drops null events and forwards to the Task
  /// overload, whose own catch normally handles errors. The catch here is a second guard; the other
  /// adapters below follow the same pattern.
  /// </summary>
  private async void HandleOsActiveChanged(object? sender, OsSensingActiveEvent? osSensingActiveEvent) {
    if (osSensingActiveEvent == null) {
      return;
    }

    try {
      await HandleOsActiveChanged(osSensingActiveEvent);
    } catch (Exception e) {
      logger.LogError(e, "{ClassName}.{MethodName}() Error handling OS active changed event: {Exception}", nameof(AdaptiveRefreshRateFeature), nameof(HandleOsActiveChanged), e);
    }
  }

  /// <summary>
  /// Switches the event path. With HuP on, the adaptive dimming handlers are removed and the
  /// screen-state handler is added; with HuP off, the reverse. In both cases the old path is
  /// removed before the new one is added, all under the lock.
  /// </summary>
  private async Task HandleOsActiveChanged(OsSensingActiveEvent osSensingActiveEvent) {
    try {
      await stateLock.WaitAsync();
      try {
        // This flag also decides, in RefreshAdaptiveRefreshRate, whether extensionOptions or
        // legacyOptions apply and which activation delay is used.
        isHupEnabled = osSensingActiveEvent.isHupEnabled;
        if (isHupEnabled) {
          await dimCompleteEventSource.UnregisterEventHandler(HandleDimComplete);
          await brightnessRestoreEventSource.UnregisterEventHandler(HandleBrightnessRestore);
          await brightnessRestoreCompleteEventSource.UnregisterEventHandler(HandleBrightnessRestoreComplete);

          logger.LogTrace("{ClassName}.{MethodName}() HuP enabled, registering to screen state change...", nameof(AdaptiveRefreshRateFeature), nameof(HandleOsActiveChanged));
          await screenStateEventSource.RegisterEventHandler(HandleScreenStateChanged);

          // Applied here because SetVideoDimLevel writes only while isHupEnabled is true.
          SetVideoDimLevel();
        } else {
          logger.LogTrace("{ClassName}.{MethodName}() HuP not enabled, unregistering from screen state change...", nameof(AdaptiveRefreshRateFeature), nameof(HandleOsActiveChanged));
          // The presence handler is left alone here; it is removed only by a later non-dimmed
          // screen state or by shutdown.
          await screenStateEventSource.UnregisterEventHandler(HandleScreenStateChanged);

          await dimCompleteEventSource.RegisterEventHandler(HandleDimComplete);
          await brightnessRestoreEventSource.RegisterEventHandler(HandleBrightnessRestore);
          await brightnessRestoreCompleteEventSource.RegisterEventHandler(HandleBrightnessRestoreComplete);
        }
      } finally {
        _ = stateLock.Release();
      }
    } catch (Exception e) {
      logger.LogError(e, "{nameof(AdaptiveRefreshRateFeature)}.{nameof(HandleOsActiveChanged)}() Error handling OS active changed event: {Exception}", nameof(AdaptiveRefreshRateFeature), nameof(HandleOsActiveChanged), e);
    }
  }

  private async void HandleScreenStateChanged(object? sender, ScreenStateEvent? screenStateEvent) {
    if (screenStateEvent == null) {
      return;
    }

    try {
      await HandleScreenStateChanged(screenStateEvent);
    } catch (Exception e) {
      logger.LogError(e, "{ClassName}.{MethodName}() Error handling screen state changed event: {Exception}", nameof(AdaptiveRefreshRateFeature), nameof(HandleScreenStateChanged), e);
    }
  }

  /// <summary>
  /// On SCREEN_DIMMED, either waits for OS presence to report the user away (the default) or, with
  /// IgnoreUserPresenceStatus set, applies the dim target at once. Any other screen state clears
  /// the target, stops listening for presence and re-evaluates, which reaches the disable branch
  /// when the panel is capable.
  /// </summary>
  private async Task HandleScreenStateChanged(ScreenStateEvent screenStateEvent) {
    try {
      await stateLock.WaitAsync();
      try {
        logger.LogTrace("{ClassName}.{MethodName}({Event}) Starting...", nameof(AdaptiveRefreshRateFeature), nameof(HandleScreenStateChanged), screenStateEvent);
        if (screenStateEvent.screenState == ScreenState.SCREEN_DIMMED) {
          if (!extensionOptions.Item3) {
            logger.LogTrace("{ClassName}.{MethodName}() Handling with user presence...", nameof(AdaptiveRefreshRateFeature), nameof(HandleScreenStateChanged));
            // The rate is not changed yet; HandleOsUserPresenceChanged applies the dim target once
            // the user is reported away or unengaged.
            await osUserPresenceEventSource.RegisterEventHandler(HandleOsUserPresenceChanged);
          } else {
            // The target comes from the options, not from a measured brightness. With ZRR enabled
            // it is 0, which can select ZRR; otherwise it is 0.5, which selects LRR when LRR is
            // enabled and the panel is capable.
            dimCompleteBrightness = extensionOptions.Item2 ? ZERO : HALF;
            logger.LogTrace("{ClassName}.{MethodName}() Ignoring user presence! Setting dim level to {DimLevel}", nameof(AdaptiveRefreshRateFeature), nameof(HandleScreenStateChanged), dimCompleteBrightness);
            await RefreshAdaptiveRefreshRate();
          }
        } else {
          dimCompleteBrightness = float.MaxValue;
          await osUserPresenceEventSource.UnregisterEventHandler(HandleOsUserPresenceChanged);
          await RefreshAdaptiveRefreshRate();
        }
      } finally {
        _ = stateLock.Release();
      }
    } catch (Exception e) {
      logger.LogError(e, "{ClassName}.{MethodName}() Error handling screen state changed event: {Exception}", nameof(AdaptiveRefreshRateFeature), nameof(HandleScreenStateChanged), e);
    }
  }

  /// <summary>
  /// Receives presence events only while the screen is dimmed and presence is not being ignored.
  /// </summary>
  private async void HandleOsUserPresenceChanged(object? sender, OsSensingUserPresenceEvent? osSensingUserPresenceEvent) {
    if (osSensingUserPresenceEvent == null) {
      return;
    }

    try {
      await HandleOsUserPresenceChanged(osSensingUserPresenceEvent);
    } catch (Exception e) {
      logger.LogError(e, "{ClassName}.{MethodName}() Error handling OS user presence changed event: {Exception}", nameof(AdaptiveRefreshRateFeature), nameof(HandleOsUserPresenceChanged), e);
    }
  }
  /// <summary>
  /// Acts only when presence is NotPresent or engagement is Unengaged; a present, engaged user
  /// leaves the target and the rate unchanged. Repeated away events recompute the same target and
  /// call the refresh again.
  /// </summary>
  private async Task HandleOsUserPresenceChanged(OsSensingUserPresenceEvent osSensingUserPresenceEvent) {
    try {
      await stateLock.WaitAsync();
      try {
        logger.LogTrace("{ClassName}.{MethodName}({Event}) started...", nameof(AdaptiveRefreshRateFeature), nameof(HandleOsUserPresenceChanged), osSensingUserPresenceEvent);
        if (osSensingUserPresenceEvent.OsSensingUserPresence.presenceLevel == OsPresenceLevel.NotPresent || osSensingUserPresenceEvent.OsSensingUserPresence.engagementLevel == OsEngagementLevel.Unengaged) {
          dimCompleteBrightness = extensionOptions.Item2 ? ZERO : HALF;

          await RefreshAdaptiveRefreshRate();
        }
      } finally {
        _ = stateLock.Release();
      }
    } catch (Exception e) {
      logger.LogError(e, "{ClassName}.{MethodName}() Error handling OS user presence changed event: {Exception}", nameof(AdaptiveRefreshRateFeature), nameof(HandleOsUserPresenceChanged), e);
    }
  }
  private async void HandleDimComplete(object? sender, DimCompleteEvent? dimCompleteEvent) {
    if (dimCompleteEvent == null) {
      return;
    }

    try {
      await HandleDimComplete(dimCompleteEvent);
    } catch (Exception e) {
      logger.LogError(e, "{ClassName}.{MethodName}() Error handling dim complete event: {Exception}", nameof(AdaptiveRefreshRateFeature), nameof(HandleDimComplete), e);
    }
  }

  private async void HandleBrightnessRestore(object? sender, BrightnessRestoreEvent? restoreEvent) {
    if (restoreEvent == null) {
      return;
    }

    try {
      await HandleBrightnessRestore(restoreEvent);
    } catch (Exception e) {
      logger.LogError(e, "{ClassName}.{MethodName}() Error handling brightness restore event: {Exception}", nameof(AdaptiveRefreshRateFeature), nameof(HandleBrightnessRestore), e);
    }
  }
  /// <summary>
  /// Handles AD dim complete event.
  /// </summary>
  /// <param name="dimCompleteEvent">Received dimCompleteEvent including IV</param>
  public async Task HandleDimComplete(DimCompleteEvent dimCompleteEvent) {
    try {
      await stateLock.WaitAsync();
      try {
        logger.LogTrace("{ClassName}.{MethodName}({Event}) started...", nameof(AdaptiveRefreshRateFeature), nameof(HandleDimComplete), dimCompleteEvent);

        // Only dims driven by the adaptive dimming actor count. Their DimTarget becomes the value
        // tested in RefreshAdaptiveRefreshRate: for example, 0 can select ZRR and 0.3 passes the
        // at-most-FULL test for LRR.
        if (dimCompleteEvent.SourceFeature == typeof(AdaptiveDimmingActor)) {
          dimCompleteBrightness = dimCompleteEvent.DimTarget;
          await RefreshAdaptiveRefreshRate();
        }
      } finally {
        _ = stateLock.Release();
      }
    } catch (Exception e) {
      logger.LogError(e, "{ClassName}.{MethodName}() Error handling dim complete event: {Exception}", nameof(AdaptiveRefreshRateFeature), nameof(HandleDimComplete), e);
    }
  }

  private async void HandleBrightnessRestoreComplete(object? sender, BrightnessRestoreCompleteEvent? restoreCompleteEvent) {
    if (restoreCompleteEvent == null) {
      return;
    }

    try {
      await HandleBrightnessRestoreComplete(restoreCompleteEvent);
    } catch (Exception e) {
      logger.LogError(e, "{ClassName}.{MethodName}() Error handling brightness restore complete event: {Exception}", nameof(AdaptiveRefreshRateFeature), nameof(HandleBrightnessRestoreComplete), e);
    }
  }

  /// <summary>
  /// Handles brightness restore complete event.
  /// </summary>
  /// <param name="restoreCompleteEvent">received restore complete event.</param>
  public async Task HandleBrightnessRestoreComplete(BrightnessRestoreCompleteEvent restoreCompleteEvent) {
    try {
      await stateLock.WaitAsync();
      try {
        logger.LogTrace("{ClassName}.{MethodName}({Event}) started...", nameof(AdaptiveRefreshRateFeature), nameof(HandleBrightnessRestoreComplete), restoreCompleteEvent);

        // Unlike HandleBrightnessRestore, this checks no SourceFeature and leaves
        // dimCompleteBrightness as it is; it requests full refresh directly whenever the panel
        // supports either mode.
        if (currentState.ZeroRefreshRateCapable || currentState.LowRefreshRateCapable) {
          logger.LogTrace("AdaptiveRefreshRateFeature.HandleBrightnessRestoreComplete() Requesting full panel refresh rate!");
          await actor.DisableAdaptiveRefresh();
        }
      } finally {
        _ = stateLock.Release();
      }
    } catch (Exception e) {
      logger.LogError(e, "{ClassName}.{MethodName}() Error handling brightness restore complete event: {Exception}", nameof(AdaptiveRefreshRateFeature), nameof(HandleBrightnessRestoreComplete), e);
    }
  }

  /// <summary>
  /// Handles brightness restore event.
  /// </summary>
  /// <param name="restoreEvent">received brightness restore event.</param>
  public async Task HandleBrightnessRestore(BrightnessRestoreEvent restoreEvent) {
    try {
      await stateLock.WaitAsync();
      try {
        logger.LogTrace("{ClassName}.{MethodName}({FeatureName}) started...", nameof(AdaptiveRefreshRateFeature), nameof(HandleBrightnessRestore), restoreEvent.SourceFeature);

        // Restores from other sources are ignored. A restore from the adaptive dimming actor
        // clears the dim target, so a capable panel reaches the disable branch.
        if (restoreEvent.SourceFeature == typeof(AdaptiveDimmingActor)) {
          dimCompleteBrightness = float.MaxValue;
          await RefreshAdaptiveRefreshRate();
        }
      } finally {
        _ = stateLock.Release();
      }
    } catch (Exception e) {
      logger.LogError(e, "{ClassName}.{MethodName}() Error handling brightness restore event: {Exception}", nameof(AdaptiveRefreshRateFeature), nameof(HandleBrightnessRestore), e);
    }
  }

  /// <summary>
  /// Handles the Adaptive Refresh Rate options change.
  /// </summary>
  /// <param name="newOptions">Options instance.</param>
  /// <param name="stoppingToken">stopping token.</param>
  private async Task HandleLegacyAdaptiveDimmingOptionsChange(AdaptiveDimmingFeature.Options newOptions, CancellationToken stoppingToken) {
    try {
      logger.LogTrace("{ClassName}.{MethodName}() Legacy options changed, checking feature refresh...", nameof(AdaptiveRefreshRateFeature), nameof(HandleLegacyAdaptiveDimmingOptionsChange));
      // The subscription's stopping token can cancel a pending wait for the lock; the resulting
      // exception is caught and logged below.
      await stateLock.WaitAsync(stoppingToken);
      try {
        // Refreshes only when either flag differs from the cached pair, so redelivered identical
        // options cause no actor call. The first delivery is compared against (false, false).
        if (legacyOptions.Item2 != newOptions.ZeroRefreshRateEnabled || legacyOptions.Item1 != newOptions.LowRefreshRateEnabled) {
          logger.LogTrace("{ClassName}.{MethodName}() Options changed to ZRR: {Zrr}, LRR: {Lrr}", nameof(AdaptiveRefreshRateFeature), nameof(HandleLegacyAdaptiveDimmingOptionsChange), newOptions.ZeroRefreshRateEnabled, newOptions.LowRefreshRateEnabled);
          legacyOptions.Item2 = newOptions.ZeroRefreshRateEnabled;
          legacyOptions.Item1 = newOptions.LowRefreshRateEnabled;

          await RefreshAdaptiveRefreshRate();
        }
      } finally {
        _ = stateLock.Release();
      }
    } catch (Exception e) {
      logger.LogError(e, "{ClassName}.{MethodName}() Error handling options change: {Exception}", nameof(AdaptiveRefreshRateFeature), nameof(HandleLegacyAdaptiveDimmingOptionsChange), e);
    }
  }

  /// <summary>
  /// Handles the Adaptive Refresh Rate options change.
  /// </summary>
  /// <param name="newOptions">Options instance.</param>
  /// <param name="stoppingToken">stopping token.</param>
  private async Task HandleHupExtensionsOptionsChange(Options newOptions, CancellationToken stoppingToken) {
    try {
      logger.LogTrace("{ClassName}.{MethodName}() Extension options changed, checking feature refresh...", nameof(AdaptiveRefreshRateFeature), nameof(HandleHupExtensionsOptionsChange));
      await stateLock.WaitAsync(stoppingToken);
      try {
        // All five cached values are compared. Any difference updates the cache, reapplies the
        // VideoDimLevel override and re-evaluates the rate with the new flags and WaitInterval.
        if (extensionOptions.Item2 != newOptions.ZeroRefreshRateEnabled ||
            extensionOptions.Item1 != newOptions.LowRefreshRateEnabled ||
            extensionOptions.Item3 != newOptions.IgnoreUserPresenceStatus ||
            extensionOptions.Item4 != newOptions.OverrideVideoDimLevel ||
            extensionOptions.Item5 != newOptions.WaitInterval) {
          logger.LogTrace("{ClassName}.{MethodName}() Options changed to ZRR: {Zrr}, LRR: {Lrr}, IgnoreUserPresence: {IgnoreUserPresence}, OverrideVideoDimLevel: {OverrideVideoDimLevel}, WaitInterval: {WaitInterval}", nameof(AdaptiveRefreshRateFeature),
            nameof(HandleHupExtensionsOptionsChange), newOptions.ZeroRefreshRateEnabled, newOptions.LowRefreshRateEnabled, newOptions.IgnoreUserPresenceStatus, newOptions.OverrideVideoDimLevel, newOptions.WaitInterval);
          extensionOptions.Item2 = newOptions.ZeroRefreshRateEnabled;
          extensionOptions.Item1 = newOptions.LowRefreshRateEnabled;
          extensionOptions.Item3 = newOptions.IgnoreUserPresenceStatus;
          extensionOptions.Item4 = newOptions.OverrideVideoDimLevel;
          extensionOptions.Item5 = newOptions.WaitInterval;

          // Runs before the refresh. It writes only while HuP is on, so a change made with HuP off
          // is applied later, when HandleOsActiveChanged sees HuP enabled.
          SetVideoDimLevel();
          await RefreshAdaptiveRefreshRate();
        }
      } finally {
        _ = stateLock.Release();
      }
    } catch (Exception e) {
      logger.LogError(e, "{ClassName}.{MethodName}() Error handling options change: {Exception}", nameof(AdaptiveRefreshRateFeature), nameof(HandleHupExtensionsOptionsChange), e);
    }
  }

  /// <summary>
  /// Writes 0 to the display VIDEODIMLEVEL setting of the active power scheme when at least one
  /// refresh mode is enabled, HuP is on and OverrideVideoDimLevel is set; otherwise nothing is
  /// written. A failed write is logged and swallowed, so the caller's refresh still runs. Called
  /// with stateLock held.
  /// </summary>
  private void SetVideoDimLevel() {
    try {
      if (extensionOptions.Item2 || extensionOptions.Item1) {
        if (isHupEnabled && extensionOptions.Item4) {
          powerConfigHelper.SetActivePowerSetting(PowerConfigConstants.SUB_GROUP_DISPLAY, PowerConfigConstants.VIDEODIMLEVEL, 0);
          logger.LogTrace("{ClassName}.{MethodName}() VideoDimLevel set to 0 in active scheme", nameof(AdaptiveRefreshRateFeature), nameof(SetVideoDimLevel));
        }
      }
    } catch (Exception ex) {
      logger.LogError(ex, "{ClassName}.{MethodName}() Failed to set VideoDimLevel to 0: {Ex}", nameof(AdaptiveRefreshRateFeature), nameof(SetVideoDimLevel), ex);
    }
  }

  /// <summary>
  /// The caller must hold stateLock. Picks ZRR when the panel supports it, the active path's ZRR
  /// option is on and the target is near 0. Otherwise it picks LRR when supported, enabled and the
  /// target is at most FULL, or else disables if the panel supports either mode. With neither
  /// capability nothing is sent. Example, HuP on, ZRR off, LRR on, target 0: the option fails the
  /// first test, the second passes, so LRR starts after WaitInterval.
  /// </summary>
  private async Task RefreshAdaptiveRefreshRate() {
    if (currentState.ZeroRefreshRateCapable && ((isHupEnabled && extensionOptions.Item2) || (!isHupEnabled && legacyOptions.Item2)) && dimCompleteBrightness.EqualTo(ZERO, EPSILON)) {
      logger.LogTrace("AdaptiveRefreshRateFeature.RefreshAdaptiveRefreshRate() AD reached 0 brightness, setting ZRR!");

      if (isHupEnabled) {
        // The HuP path uses the configured WaitInterval as the activation delay; the legacy path
        // uses LEGACY_ACTIVATION_DELAY.
        await actor.StartAdaptiveRefreshRate(extensionOptions.Item5, RefreshRate.ZeroRefreshRate, serviceShutdownToken);
      } else {
        await actor.StartAdaptiveRefreshRate(LEGACY_ACTIVATION_DELAY, RefreshRate.ZeroRefreshRate, serviceShutdownToken);
      }
    } else if (currentState.LowRefreshRateCapable && ((isHupEnabled && extensionOptions.Item1) || (!isHupEnabled && legacyOptions.Item1)) && dimCompleteBrightness.LessThanOrEqualTo(FULL, EPSILON)) {
      logger.LogTrace("{ClassName}.{MethodName}() AD reached target brightness {Brightness}, setting LRR!", nameof(AdaptiveRefreshRateFeature), nameof(RefreshAdaptiveRefreshRate), dimCompleteBrightness);

      if (isHupEnabled) {
        await actor.StartAdaptiveRefreshRate(extensionOptions.Item5, RefreshRate.LowRefreshRate, serviceShutdownToken);
      } else {
        await actor.StartAdaptiveRefreshRate(LEGACY_ACTIVATION_DELAY, RefreshRate.LowRefreshRate, serviceShutdownToken);
      }
    } else if (currentState.ZeroRefreshRateCapable || currentState.LowRefreshRateCapable) {
      logger.LogTrace("AdaptiveRefreshRateFeature.RefreshAdaptiveRefreshRate() Not OK to enable LRR or ZRR, disabling if active!");
      await actor.DisableAdaptiveRefresh();
    }
  }

  /// <summary>
  /// Settings for the HuP path. The defaults enable both LRR and ZRR, honour user presence, leave
  /// VideoDimLevel unwritten and use a WaitInterval of 0.
  /// </summary>
  public class Options : IFeatureConfig {
    public bool LowRefreshRateEnabled { get; set; } = true;
    public bool ZeroRefreshRateEnabled { get; set; } = true;
    public bool IgnoreUserPresenceStatus { get; set; }
    public bool OverrideVideoDimLevel { get; set; }
    public int WaitInterval { get; set; }
    /// <summary>
    /// Copies all five values into the client-side UserBasedRefreshRateFeatures, which is returned
    /// as a FeatureSetting.
    /// </summary>
    public Client.FeatureSetting AsClientFeatureSetting() {
      UserBasedRefreshRateFeatures userBasedRefresh = new UserBasedRefreshRateFeatures() {
        LowRefreshRateEnabled = this.LowRefreshRateEnabled,
        ZeroRefreshRateEnabled = this.ZeroRefreshRateEnabled,
        IgnoreUserPresenceStatus = this.IgnoreUserPresenceStatus,
        OverrideVideoDimLevel = this.OverrideVideoDimLevel,
        WaitInterval = this.WaitInterval
      };
      return userBasedRefresh;
    }

    /// <summary>
    /// Returns a clone with one property changed and leaves this instance untouched. Returns null
    /// for a null value, for a property this type does not handle, or for a value Convert cannot
    /// turn into the target type, such as a non-numeric string or a number outside Int32 range for
    /// WaitInterval.
    /// </summary>
    public IFeatureConfig UpdateOptionFromFeatureProperty(FeatureProperty featureProperty, object propertyValue) {
      Options clone = (Options)this.Clone();

      try {
        if (propertyValue == null) {
          return null;
        }
        switch (featureProperty) {
          case FeatureProperty.LowRefreshRateEnabled:
            clone.LowRefreshRateEnabled = Convert.ToBoolean(propertyValue);
            break;
          case FeatureProperty.ZeroRefreshRateEnabled:
            clone.ZeroRefreshRateEnabled = Convert.ToBoolean(propertyValue);
            break;
          case FeatureProperty.IgnoreUserPresenceStatus:
            clone.IgnoreUserPresenceStatus = Convert.ToBoolean(propertyValue);
            break;
          case FeatureProperty.OverrideVideoDimLevel:
            clone.OverrideVideoDimLevel = Convert.ToBoolean(propertyValue);
            break;
          case FeatureProperty.UserBasedRefreshRateWaitInterval:
            // The value is not range-checked here; Normalize clamps it separately.
            clone.WaitInterval = Convert.ToInt32(propertyValue);
            break;
          default:
            return null;
        }
      } catch (Exception) {
        return null;
      }

      return clone;
    }

    public void Normalize() {
      // Passes WaitInterval to the validator with bounds OPTION_MILLISECOND_MIN (0) and
      // OPTION_MILLISECOND_MAX (60000) and fallback DEFAULT_WAIT_INTERVAL (0).
      this.WaitInterval = OptionsValidator.NormalizeNumericOption(this.WaitInterval, OPTION_MILLISECOND_MIN, OPTION_MILLISECOND_MAX, DEFAULT_WAIT_INTERVAL);
    }

    /// <summary>
    /// A field-by-field copy of all five values; UpdateOptionFromFeatureProperty edits this copy so
    /// the original stays unchanged.
    /// </summary>
    public object Clone() {
      return new Options() {
        LowRefreshRateEnabled = this.LowRefreshRateEnabled,
        ZeroRefreshRateEnabled = this.ZeroRefreshRateEnabled,
        IgnoreUserPresenceStatus = this.IgnoreUserPresenceStatus,
        OverrideVideoDimLevel = this.OverrideVideoDimLevel,
        WaitInterval = this.WaitInterval
      };
    }

    public void SetFromClientFeatureSetting(FeatureSetting settings) {
      // Not supported for this type; callers receive NotSupportedException, as they do from
      // Validate below.
      throw new NotSupportedException();
    }

    public Tuple<bool, string> Validate() {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Value equality over all five settings, matching GetHashCode below. Adding a setting means
    /// updating both, along with Clone and AsClientFeatureSetting.
    /// </summary>
    public override bool Equals(object? obj) {
      return obj is Options options &&
          this.LowRefreshRateEnabled == options.LowRefreshRateEnabled &&
          this.ZeroRefreshRateEnabled == options.ZeroRefreshRateEnabled &&
          this.IgnoreUserPresenceStatus == options.IgnoreUserPresenceStatus &&
          this.OverrideVideoDimLevel == options.OverrideVideoDimLevel &&
          this.WaitInterval == options.WaitInterval;
    }

    public override int GetHashCode() {
      return HashCode.Combine(LowRefreshRateEnabled, ZeroRefreshRateEnabled, this.IgnoreUserPresenceStatus, this.OverrideVideoDimLevel, this.WaitInterval);
    }
  }
}
}
