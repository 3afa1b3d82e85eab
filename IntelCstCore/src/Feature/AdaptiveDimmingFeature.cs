/*
 * Drives adaptive display dimming from presence-sensor, HID and system events. It decides when an
 * actor should start or stop dimming and which presence level to report to a policy aggregator.
 * Each event handler takes stateLock, updates a cached input and usually calls
 * RefreshAdaptiveDimming, which recomputes OkToDim and then starts the actor with a pre-dim wait
 * or stops it. A misprediction count in the shared state grows when presence returns while the
 * window timer started at each dim is still running, and a second timer clears it later.
 * ExecuteAsync registers the always-on handlers, subscribes the sensor handlers only while dimming
 * is possible, and unregisters everything on shutdown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Reflection;
using Intel.Cst.Client;
using Intel.Cst.Core.Feature.Components;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.EventSource;
using Intel.Cst.Core.Conf;
using Intel.Cst.Core.Bus;
using Intel.Cst.Core.Util;

using Microsoft.Extensions.Logging;
using Newtonsoft.Json;


namespace Intel.Cst.Core.Feature
{
    /// <summary>
    /// Implements both capability tracker interfaces so the refresh-rate and touch-pause-scan
    /// components can push their flags into the reported feature state.
    /// </summary>
    internal class AdaptiveDimmingFeature :
        BaseFeature,
        Components.AdaptiveRefreshRate.IAdaptiveRefreshCapabilityTracker,
        Components.TouchPauseScan.ITouchPauseScanCapabilityTracker
    {
        /// <summary>
        /// Kept so the state object and the CallbackContainer in ExecuteAsync can create their own
        /// loggers.
        /// </summary>
        private readonly ILoggerFactory loggerFactory;
        private readonly ILogger<AdaptiveDimmingFeature> logger;

        /// <summary>
        /// Read fresh through GetConfig on each refresh, so decisions use the current settings;
        /// ExecuteAsync also subscribes to its change listener.
        /// </summary>
        private readonly IConfigProvider<AdaptiveDimmingFeature.Options> options;

        // Constants
        private const int MAX_MISPREDICTION_COUNT = 4;

        // Default Constants
        private const int DEFAULT_MISPREDICTION_TIME_WINDOW = 7000;
        /// <summary>
        /// Pre-dim waits in milliseconds by misprediction count: count 1 uses 30000, 2 uses 60000,
        /// 3 uses 180000, and 4, the cap set by MAX_MISPREDICTION_COUNT, uses 300000. A count of 0
        /// uses the presence-based waits below.
        /// </summary>
        private const int DEFAULT_MISPREDICTION_1_DIM_WAIT_TIME = 30000;
        private const int DEFAULT_MISPREDICTION_2_DIM_WAIT_TIME = 60000;
        private const int DEFAULT_MISPREDICTION_3_DIM_WAIT_TIME = 180000;
        private const int DEFAULT_MISPREDICTION_4_DIM_WAIT_TIME = 300000;
        /// <summary>
        /// This class only carries this value inside Options; it does not read it.
        /// </summary>
        private const int DEFAULT_DIMMING_INTERVAL = 5000;

        /// <summary>
        /// Defaults for the Disengaged and NotPresent dim targets; Normalize passes them through
        /// NormalizePercentageOption, and MigrateDimTarget accepts legacy values from 0 to 100.
        /// </summary>
        private const int DEFAULT_DISENGAGED_DIM_TARGET = 1;
        private const int DEFAULT_NOT_PRESENT_DIM_TARGET = 0;

        /// <summary>
        /// Default pre-dim waits used when the misprediction count is 0, chosen by whether current
        /// presence is Disengaged or NotPresent.
        /// </summary>
        private const int DEFAULT_DISENGAGED_DIM_WAIT_TIME = 5000;
        private const int DEFAULT_NOT_PRESENT_DIM_WAIT_TIME = 5000;

        /// <summary>
        /// Range given to NormalizeNumericOption for every millisecond option; 28800000 ms is eight
        /// hours.
        /// </summary>
        internal const int OPTION_MILLISECOND_MIN = 0;
        internal const int OPTION_MILLISECOND_MAX = 28800000;

        // Services
        private readonly IAdaptiveDimmingActor actor;
        /// <summary>
        /// This source and the sensor change, correlation, display-required and Face ID sources are
        /// subscribed only while RefreshSensorSubscription allows it; the remaining sources stay
        /// registered for the whole run.
        /// </summary>
        private readonly IEventSource<HumanPresenceEvent> humanPresenceEventSource;
        private readonly IEventSource<ExternalMonitorEvent> externalMonitorEventSource;
        private readonly IEventSource<SessionLockEvent> sessionLockEventSource;
        private readonly IEventSource<CallEvent> callEventSource;
        private readonly IEventSource<EnableDisableChangeEvent> enableDisableEventSource;
        private readonly IEventSource<BiometricPresenceSensorChangeEvent> sensorChangeEventSource;
        private readonly IEventSource<DisplayRequiredEvent> displayRequiredEventSource;
        private readonly IEventSource<ConnectedStandbyEvent> connectedStandbyEventSource;
        private readonly IEventSource<SensorCorrelationEvent> correlationEventSource;
        private readonly IEventSource<OsSensingActiveEvent> osSensingActiveEventSource;
        private readonly IEventSource<FaceIdCapabilityChangedEvent> faceIdCapabilityEventSource;
        /// <summary>
        /// Receives the level computed by GetPolicyPresence, keyed by this feature's runtime type.
        /// </summary>
        private readonly IPolicyPresenceAggregator policyAggregator;
        /// <summary>
        /// Its FaceIdEnabled flag decides whether a present but unrecognized face takes the early
        /// return in HandlePresentOrInvalid.
        /// </summary>
        private readonly FaceIdConfiguration faceIdConfiguration;

        // State
        private readonly SemaphoreSlim stateLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Event handlers update these cached inputs while holding stateLock; the OS-sensing
        /// handler writes isHupEnabled before its refresh takes the lock. cstEnabled and
        /// correlationStatus start true, so dimming is not blocked before their first events.
        /// </summary>
        private bool cstEnabled = true;
        private bool externalMonitorConnected;
        private bool userInCall;
        /// <summary>
        /// Raw correlation result; CorrelationIsPositive treats it as true while IgnoreHidInput is
        /// set.
        /// </summary>
        private bool correlationStatus = true;
        private bool displayRequired;
        private bool inConnectedStandby;
        /// <summary>
        /// When true, OkToDimPerPolicy, OkToStartAdaptiveDimming, GetPolicyPresence and
        /// RefreshSensorSubscription all refuse dimming or subscription.
        /// </summary>
        private bool isHupEnabled;
        /// <summary>
        /// Set by HandleFaceIdCapabilities only when Face ID is both supported and enrolled;
        /// cleared by ResetState.
        /// </summary>
        private bool isFaceIdCapable = false;
        /// <summary>
        /// Last level handed to the aggregator. It stays null until a non-null level is reported,
        /// so an initial null result is never sent.
        /// </summary>
        private HumanPresenceEvent.PresenceLevel? lastPolicyPresenceLevel;

        /// <summary>
        /// Holds the presence tuple, misprediction count, capability flags and IgnoreHidInput; the
        /// constructor gives it ReportFeatureStateChanged as its change callback.
        /// </summary>
        private readonly AdaptiveDimmingFeatureState currentState;

        // Misprediction Timers
        private readonly IClockTimer mispredictionTimer;

        /// <summary>
        /// Started with a wait from MispredictionIndexToWaitTime when presence returns. On expiry
        /// it zeroes the misprediction count through Task.Run, without taking stateLock.
        /// </summary>
        private readonly IClockTimer mispredictionResetTimer;

        /// <summary>
        /// Set at the start of ExecuteAsync and used by every event handler for lock waits and
        /// actor calls, since handlers receive no token of their own.
        /// </summary>
        private CancellationToken serviceShutdownToken;

        /// <summary>
        /// Stores the injected services, creates both timers and the state object, and subscribes
        /// to the actor's dim-started event; no event source is registered until ExecuteAsync runs.
        /// </summary>
        public AdaptiveDimmingFeature(
            ILoggerFactory loggerFactory,
            IConfigProvider<AdaptiveDimmingFeature.Options> options,
            IAdaptiveDimmingActor actor,
            IEventSource<HumanPresenceEvent> humanPresenceEventSource,
            IEventSource<ExternalMonitorEvent> externalMonitorEventSource,
            IEventSource<EnableDisableChangeEvent> enableDisableEventSource,
            IEventSource<SessionLockEvent> sessionLockEventSource,
            IEventSource<CallEvent> callEventSource,
            IEventSource<BiometricPresenceSensorChangeEvent> sensorChangeEventSource,
            IEventSource<DisplayRequiredEvent> displayRequiredEventSource,
            IEventSource<ConnectedStandbyEvent> connectedStandbyEventSource,
            IEventSource<SensorCorrelationEvent> correlationEventSource,
            IEventSource<OsSensingActiveEvent> osSensingActiveEventSource,
            IEventSource<FaceIdCapabilityChangedEvent> faceIdCapabilityEventSource,
            IPolicyPresenceAggregator policyAggregator,
            IClockTimerFactory clockTimerFactory,
            FaceIdConfiguration faceIdConfiguration)
        {
            this.loggerFactory = loggerFactory;
            logger = loggerFactory.CreateLogger<AdaptiveDimmingFeature>();

            this.options = options;
            this.actor = actor;
            this.humanPresenceEventSource = humanPresenceEventSource;
            this.callEventSource = callEventSource;
            this.externalMonitorEventSource = externalMonitorEventSource;
            this.enableDisableEventSource = enableDisableEventSource;
            this.sessionLockEventSource = sessionLockEventSource;
            this.sensorChangeEventSource = sensorChangeEventSource;
            this.displayRequiredEventSource = displayRequiredEventSource;
            this.connectedStandbyEventSource = connectedStandbyEventSource;
            this.correlationEventSource = correlationEventSource;
            this.osSensingActiveEventSource = osSensingActiveEventSource;
            this.faceIdCapabilityEventSource = faceIdCapabilityEventSource;
            this.policyAggregator = policyAggregator;
            this.faceIdConfiguration = faceIdConfiguration;

            // Created without an expiry callback; only its Completed flag is read, to tell whether
            // an event fell inside the window after a dim began.
            this.mispredictionTimer = clockTimerFactory.CreateClockTimer(
                nameof(AdaptiveDimmingFeature),
                "MispredictionTimer");
           
            this.mispredictionResetTimer = clockTimerFactory.CreateClockTimer(
            nameof(AdaptiveDimmingFeature),
                "MispredictionResetTimer",
                () => Task.Run(ResetMispredictionCount));

            currentState = new AdaptiveDimmingFeatureState(
                this.loggerFactory,
                ReportFeatureStateChanged
            );

            // The window length comes from the actor through this event, not from Options in this
            // class.
            this.actor.OnDimStarted += OnDimStarted;
        }

        /// <summary>
        /// BaseFeature reads the feature state through this property.
        /// </summary>
        protected override IFeatureState CurrentState => currentState;

        /// <summary>
        /// Stays between 0 and 4: increments stop at MAX_MISPREDICTION_COUNT and resets set 0.
        /// </summary>
        internal int MispredictionCount => currentState.MispredictionCount;

        /// <summary>
        /// Async void event handler that runs outside stateLock; it marks dimming active in the
        /// reported state and opens the misprediction window.
        /// </summary>
        private async void OnDimStarted(object? sender, int mispredictionTimeWindow)
        {
            logger.LogTrace($"{nameof(AdaptiveDimmingFeature)}.{nameof(OnDimStarted)}() Starting misprediction timer...");

            currentState.AdaptiveDimmingActive = true;
            await this.mispredictionTimer.Start(mispredictionTimeWindow);
        }

        /// <summary>
        /// Stops the actor. The actor's exception is logged rather than rethrown, so the active
        /// flag is cleared and the window timer cancelled even when the actor call fails.
        /// </summary>
        private async Task StopAdaptiveDimming(CancellationToken stoppingToken)
        {
            try
            {
                await actor.StopAdaptiveDimming(stoppingToken);
            }
            catch (Exception ex)
            {
                logger.LogError($"{nameof(AdaptiveDimmingFeature)}.{nameof(StopAdaptiveDimming)}() AD background task exception: {ex}");
            }

            currentState.AdaptiveDimmingActive = false;
            await mispredictionTimer.Cancel();
        }

        /// <summary>
        /// Chooses how long the actor waits before dimming. With no mispredictions, NotPresent uses
        /// NotPresentDimWaitTime, Disengaged uses DisengagedDimWaitTime and any other level throws.
        /// Otherwise the count selects from the misprediction ladder; for example, count 2 gives
        /// Misprediction2DimWaitTime, which defaults to 60000 ms.
        /// </summary>
        private int GetPreDimTimerValue(AdaptiveDimmingFeature.Options currentOptions)
        {
            int timerValue;
            if (currentState.MispredictionCount == 0)
            {
                // Callers reach this only after OkToDim or OkToStartAdaptiveDimming has required
                // Disengaged or NotPresent, so those paths do not hit the throwing arm.
                var presence = CurrentPresence();
                timerValue =
                    presence switch
                    {
                        HumanPresenceEvent.PresenceLevel.NotPresent => currentOptions.NotPresentDimWaitTime,
                        HumanPresenceEvent.PresenceLevel.Disengaged => currentOptions.DisengagedDimWaitTime,
                        _ => throw new Exception("Cannot determine PreDimTimer value!")
                    };
            }
            else
            {
                // The count here is 1 to 4, inside the mapping's valid range.
                timerValue = currentOptions.MispredictionIndexToWaitTime(currentState.MispredictionCount);
            }

            logger.LogTrace($"{nameof(AdaptiveDimmingFeature)}.{nameof(GetPreDimTimerValue)}() Using PreDimTimer value {timerValue}");
            return timerValue;
        }

        /// <summary>
        /// Called from the reset timer's callback, on session lock and during a full refresh.
        /// </summary>
        private void ResetMispredictionCount()
        {
            currentState.MispredictionCount = 0;
        }

        /// <summary>
        /// Cancels the window timer first, then adds one unless the count is already 4, so repeated
        /// mispredictions stay on the longest wait.
        /// </summary>
        private async Task IncrementMispredictionCount()
        {
            await mispredictionTimer.Cancel();
            
            if (currentState.MispredictionCount < MAX_MISPREDICTION_COUNT)
            {
                currentState.MispredictionCount++;
            }
        }

        /// <summary>
        /// Tuple elements are (sensor presence, combined presence, primary face recognized), as
        /// HandlePresence stores them. IgnoreHidInput selects the sensor-only level; otherwise the
        /// combined level is used.
        /// </summary>
        private HumanPresenceEvent.PresenceLevel TupleToHumanPresence(
            (HumanPresenceEvent.PresenceLevel, HumanPresenceEvent.PresenceLevel, bool) presenceTuple)
        {
            return currentState.IgnoreHidInput ? presenceTuple.Item1 : presenceTuple.Item2;
        }

        private HumanPresenceEvent.PresenceLevel CurrentPresence()
        {
            return TupleToHumanPresence(this.currentState.LastPresenceLevel);
        }

        private bool CorrelationIsPositive()
        {
            // Ignoring HID input also overrides a negative correlation, so correlation cannot
            // block dimming in that mode.
            return correlationStatus || currentState.IgnoreHidInput;
        }

        /// <summary>
        /// True for NotPresent and Disengaged; Present, Invalid and any other level give false.
        /// Unlike IsDisengaged, it ignores the external monitor.
        /// </summary>
        private bool IsHumanDisengaged()
        {
            var presence = CurrentPresence();

            return presence switch
            {
                HumanPresenceEvent.PresenceLevel.NotPresent => true,
                HumanPresenceEvent.PresenceLevel.Disengaged => true,
                _ => false
            };
        }

        private bool IsExternalMonitor(Options currentOptions)
        {
            // A monitor blocks dimming only when EnableAdaptiveDimmingWithExternalMonitor is
            // false; with the default of true, this returns false.
            return externalMonitorConnected && !currentOptions.EnableAdaptiveDimmingWithExternalMonitor;
        }

        private bool IsDisengaged(AdaptiveDimmingFeature.Options currentOptions)
        {
            return IsHumanDisengaged() && !IsExternalMonitor(currentOptions);
        }

        /// <summary>
        /// Checks every condition except presence: CST on, correlation positive or ignored,
        /// attention-capable sensor, no blocking monitor, no display-required request when
        /// PowerRequest is set, no call when EnableAudioMode is set, and HUP off. For example, a
        /// display-required request with PowerRequest false does not block.
        /// </summary>
        private bool OkToDimPerPolicy(AdaptiveDimmingFeature.Options config)
        {
            return cstEnabled &&
                    CorrelationIsPositive() &&
                    currentState.AttentionCapable &&
                    !IsExternalMonitor(config) &&
                    !(displayRequired && config.PowerRequest) &&
                    !(userInCall && config.EnableAudioMode) &&
                    !isHupEnabled;
        }

        /// <summary>
        /// Returns the level to report together with the policy check. With AD off, no attention
        /// capability or HUP on, the level is null. Otherwise the level is NotPresent, Disengaged,
        /// or a mirror of current Present or Invalid, chosen by the branches below.
        /// </summary>
        private Tuple<HumanPresenceEvent.PresenceLevel?, bool> GetPolicyPresence(Options currentOptions)
        {
            var okToDimPerPolicy = OkToDimPerPolicy(currentOptions);
            HumanPresenceEvent.PresenceLevel? policyPresence = null;

            if (currentOptions.ADEnabled && currentState.AttentionCapable && !isHupEnabled)
            {
                // && binds tighter than ||, so the Face ID arm reports NotPresent even when
                // okToDimPerPolicy is false. That arm needs Face ID capable, the actor's feature
                // active, no recognized face, and a first tuple element of Disengaged or Present.
                if (okToDimPerPolicy && CurrentPresence() == HumanPresenceEvent.PresenceLevel.NotPresent ||
                        (isFaceIdCapable && actor.FeatureActive &&
                            this.currentState.LastPresenceLevel switch
                            {
                                (_, _, true) => false,
                                (var hidPresence, _, _) => hidPresence switch
                                {
                                    HumanPresenceEvent.PresenceLevel.Disengaged => true,
                                    HumanPresenceEvent.PresenceLevel.Present => true,
                                    _ => false
                                },
                            }))
                {
                    policyPresence = HumanPresenceEvent.PresenceLevel.NotPresent;
                }
                else if (okToDimPerPolicy && CurrentPresence() == HumanPresenceEvent.PresenceLevel.Disengaged)
                {
                    policyPresence = HumanPresenceEvent.PresenceLevel.Disengaged;
                }
                else
                {
                    // Also catches policy-blocked Disengaged or NotPresent, which are reported as
                    // Present; only Invalid presence is reported as Invalid.
                    policyPresence = (CurrentPresence() == HumanPresenceEvent.PresenceLevel.Invalid) ? HumanPresenceEvent.PresenceLevel.Invalid : HumanPresenceEvent.PresenceLevel.Present;
                }
            }
            return Tuple.Create<HumanPresenceEvent.PresenceLevel?, bool>(policyPresence, okToDimPerPolicy);
        }

        /// <summary>
        /// Computes policy presence, reports it only when it differs from lastPolicyPresenceLevel,
        /// and returns the policy check so callers need not recompute it. For example, two calls
        /// that both yield Disengaged report only once.
        /// </summary>
        private async ValueTask<bool> GetAndPublishPolicyPresence(
            AdaptiveDimmingFeature.Options currentOptions,
            CancellationToken stoppingToken)
        {
            (HumanPresenceEvent.PresenceLevel? policyLevel, bool okToDimPerPolicy) = GetPolicyPresence(currentOptions);
            // Nullable Equals treats two nulls as equal, so an unchanged null is not resent.
            if (!lastPolicyPresenceLevel.Equals(policyLevel))
            {
                lastPolicyPresenceLevel = policyLevel;
                await ReportPolicyPresence(policyLevel, stoppingToken);
            }

            return okToDimPerPolicy;
        }

        /// <summary>
        /// Start gate used while the actor is not dimming. It requires AD on, disengaged presence
        /// with no blocking monitor, no connected standby, CST on, correlation positive or ignored,
        /// attention capability and HUP off. It does not check display-required or call state,
        /// which only OkToDim covers.
        /// </summary>
        private bool OkToStartAdaptiveDimming(Options currentOptions)
        {
            return currentOptions.ADEnabled &&
                   IsDisengaged(currentOptions) &&
                   !inConnectedStandby &&
                   cstEnabled &&
                   CorrelationIsPositive() &&
                   currentState.AttentionCapable &&
                   !isHupEnabled;
        }

        /// <summary>
        /// Publishes policy presence as a side effect. It then allows dimming only when AD is on,
        /// presence is Disengaged or NotPresent, the policy check passes and the system is not in
        /// connected standby.
        /// </summary>
        private async Task<bool> OkToDim(
            Options currentOptions,
            CancellationToken stoppingToken)
        {
            bool okToDimPerPolicy = await GetAndPublishPolicyPresence(currentOptions, stoppingToken);

            return currentOptions.ADEnabled &&
                IsHumanDisengaged() &&
                okToDimPerPolicy &&
                !inConnectedStandby;
        }

        /// <summary>
        /// Aggregator exceptions are logged and swallowed, so a reporting failure does not abort
        /// the dimming decision that follows.
        /// </summary>
        private async Task ReportPolicyPresence(
            HumanPresenceEvent.PresenceLevel? policyLevel,
            CancellationToken stoppingToken)
        {
            try
            {
                await policyAggregator.HandlePolicyPresenceChange(this.GetType(), policyLevel, stoppingToken);
            }
            catch (Exception e)
            {
                logger.LogError(e, "{ClassName}.{MethodName}() unable to report policy presence due to exception {Exception}", nameof(AdaptiveDimmingFeature), nameof(ReportPolicyPresence), e);
            }
        }

        /// <summary>
        /// Core refresh, called by handlers while they hold stateLock. It reads the options,
        /// updates the actor's OkToDim, then either starts dimming with a fresh pre-dim wait and
        /// NotPresent flag or stops it.
        /// </summary>
        private async Task RefreshAdaptiveDimming(CancellationToken stoppingToken)
        {
            Options currentOptions = options.GetConfig();

            bool okToDim = await OkToDim(currentOptions, stoppingToken);

            // While the actor is dimming, OkToDim decides whether dimming continues; otherwise the
            // start gate applies. For example, a call beginning with EnableAudioMode set makes
            // OkToDim false and stops active dimming, but it does not change the start gate.
            bool okToStart = actor.DimmingActive ? okToDim : OkToStartAdaptiveDimming(currentOptions);
            // Set before the start call, so the actor already holds the policy result; an idle
            // actor can still be started while this flag is false.
            actor.OkToDim = okToDim;
            if (okToStart)
            {
                logger.LogTrace($"{nameof(AdaptiveDimmingFeature)}.{nameof(RefreshAdaptiveDimming)}() Starting AD...");
                // Options are read a second time, so a change between the two reads sends the
                // newer values to the start call.
                Options CurrentOptions = options.GetConfig();

                await actor.StartAdaptiveDimming(
                    GetPreDimTimerValue(CurrentOptions),
                    CurrentPresence() == HumanPresenceEvent.PresenceLevel.NotPresent,
                    CurrentOptions,
                    stoppingToken);
            }
            else
            {
                logger.LogTrace($"{nameof(AdaptiveDimmingFeature)}.{nameof(RefreshAdaptiveDimming)}() Stopping AD...");
                await StopAdaptiveDimming(stoppingToken);
            }
        }

        /// <summary>
        /// Callback for the options change listener. It runs outside stateLock and lets
        /// RefreshAdaptiveDimmingFeature take the lock.
        /// </summary>
        private async Task HandleOptionsChange(Options newOptions, CancellationToken stoppingToken)
        {
            await RefreshAdaptiveDimmingFeature(newOptions, stoppingToken);
        }

        /// <summary>
        /// Full reset, used on options and HUP changes. Under stateLock it applies IgnoreHidInput,
        /// stops dimming, clears the count and its reset timer, recomputes OkToDim, restarts
        /// dimming if the start gate passes, and refreshes subscriptions. It takes the lock itself,
        /// and SemaphoreSlim is not reentrant, so a caller already holding stateLock would block.
        /// </summary>
        private async Task RefreshAdaptiveDimmingFeature(Options newOptions, CancellationToken stoppingToken)
        {
            try
            {
                await stateLock.WaitAsync(stoppingToken);
                try
                {
                    // Applied before any presence decision, because CurrentPresence and
                    // CorrelationIsPositive read this flag.
                    currentState.IgnoreHidInput = newOptions.IgnoreHidInput;

                    logger?.LogTrace($"{nameof(AdaptiveDimmingFeature)}.{nameof(RefreshAdaptiveDimmingFeature)}() Stopping AD...");
                    await StopAdaptiveDimming(stoppingToken);

                    // Option changes begin from a zero count with no pending reset.
                    await mispredictionResetTimer.Cancel();
                    ResetMispredictionCount();

                    var okToDim = await OkToDim(newOptions, stoppingToken);
                    actor.OkToDim = okToDim;

                    if (OkToStartAdaptiveDimming(newOptions))
                    {
                        logger?.LogTrace($"{nameof(AdaptiveDimmingFeature)}.{nameof(RefreshAdaptiveDimmingFeature)}() Resetting AD...");
                        // A start failure is logged here, so the subscription refresh below still
                        // runs.
                        try
                        {
                            await actor.StartAdaptiveDimming(
                                GetPreDimTimerValue(newOptions),
                                CurrentPresence() == HumanPresenceEvent.PresenceLevel.NotPresent,
                                newOptions,
                                stoppingToken);
                        }
                        catch (Exception e)
                        {
                            logger.LogError(e, "{ClassName}.{MethodName}() Error restarting AD task: {Exception}", nameof(AdaptiveDimmingFeature), nameof(RefreshAdaptiveDimmingFeature), e);
                        }
                    }

                    // Runs last so subscriptions match the new ADEnabled value; unsubscribing also
                    // calls ResetState after the decisions above.
                    await RefreshSensorSubscription(newOptions);
                }
                finally
                {
                    stateLock.Release();
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "{ClassName}.{MethodName}() Error handling options change: {Exception}", nameof(AdaptiveDimmingFeature), nameof(RefreshAdaptiveDimmingFeature), e);
            }
        }

        /// <summary>
        /// Async void presence handler. It stores the presence tuple and acts only when an element
        /// changed and AD is enabled. Disengaged or NotPresent cancels the reset timer and
        /// refreshes dimming; Present or Invalid goes through misprediction handling.
        /// </summary>
        private async void HandlePresence(object? sender, HumanPresenceEvent evt)
        {
            try
            {
                // The lock serializes all handlers. Once the shutdown token is cancelled,
                // WaitAsync throws, and the outer catch logs it.
                await stateLock.WaitAsync(serviceShutdownToken);
                try
                {
                    logger.LogTrace("{ClassName}.{MethodName}({Event}) started", nameof(AdaptiveDimmingFeature), nameof(HandlePresence), evt);

                    // The value tuple is copied before the overwrite, so it keeps the previous
                    // levels for HandlePresentOrInvalid.
                    var lastPresenceLevel = this.currentState.LastPresenceLevel;
                    // A change in face recognition alone also counts, so a face becoming
                    // recognized reruns the logic with the same presence levels.
                    if ((lastPresenceLevel.Item2 != evt.CombinedPresence ||
                                    lastPresenceLevel.Item1 != evt.SensorPresence ||
                                    lastPresenceLevel.Item3 != evt.PrimaryFaceRecognized))
                    {
                        this.currentState.LastPresenceLevel = (evt.SensorPresence, evt.CombinedPresence, evt.PrimaryFaceRecognized);

                        var currentOptions = options.GetConfig();

                        //
                        // Per requirement, we will reset the misprediction count when there is an expected 
                        //   change in presence
                        // 
                        if (currentOptions.ADEnabled)
                        {
                            // Branches on the newly stored tuple as filtered by IgnoreHidInput.
                            switch (CurrentPresence())
                            {
                                case HumanPresenceEvent.PresenceLevel.NotPresent:
                                case HumanPresenceEvent.PresenceLevel.Disengaged:
                                    await mispredictionResetTimer.Cancel();
                                    await RefreshAdaptiveDimming(serviceShutdownToken);
                                    break;

                                default:
                                    // Passes the previous effective level, which is needed to
                                    // detect a NotPresent to Present transition.
                                    await HandlePresentOrInvalid(evt, TupleToHumanPresence(lastPresenceLevel), currentOptions, serviceShutdownToken);
                                    break;
                            }
                        }
                    }

                    logger.LogTrace("{ClassName}.{MethodName}({Event}) ended", nameof(AdaptiveDimmingFeature), nameof(HandlePresence), evt);
                }
                finally
                {
                    stateLock.Release();
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "{ClassName}.{MethodName}() Error handling presence: {Exception}", nameof(AdaptiveDimmingFeature), nameof(HandlePresence), e);
            }
        }

        /// <summary>
        /// Handles presence returning or becoming Invalid. Inside the window, HID presence (unless
        /// ignored) or a NotPresent to sensor-Present move with face detection enabled counts as a
        /// misprediction. It then arms or cancels the reset timer, stops dimming and recomputes
        /// OkToDim.
        /// </summary>
        private async Task HandlePresentOrInvalid(
            HumanPresenceEvent evt,
            HumanPresenceEvent.PresenceLevel previousPresenceLevel,
            Options currentOptions,
            CancellationToken stoppingToken)
        {
            // A present but unrecognized face with Face ID active only republishes policy
            // presence. Dimming and misprediction state are left untouched, so dimming does not
            // end here.
            if (evt.SensorPresence == HumanPresenceEvent.PresenceLevel.Present &&
                isFaceIdCapable &&
                faceIdConfiguration.FaceIdEnabled &&
                !evt.PrimaryFaceRecognized)
            {
                logger.LogTrace($"{nameof(AdaptiveDimmingFeature)}.{nameof(HandlePresentOrInvalid)} Unrecognized face - not resetting Adaptive Dimming!");
                await GetAndPublishPolicyPresence(currentOptions, stoppingToken);
                return;
            }

            // Must run before StopAdaptiveDimming below, because that call cancels the window
            // timer.
            if (!mispredictionTimer.Completed)
            {
                var hidMisprediction = !(currentState.IgnoreHidInput) &&
                                            evt.HidPresence == HumanPresenceEvent.PresenceLevel.Present;

                // For example, a previous effective level of NotPresent, a new sensor level of
                // Present and MispredictionFaceDetection true count as a misprediction even while
                // HID is ignored.
                var faceDetectedMisprediction = currentOptions.MispredictionFaceDetection &&
                                                    previousPresenceLevel == HumanPresenceEvent.PresenceLevel.NotPresent &&
                                                    evt.SensorPresence == HumanPresenceEvent.PresenceLevel.Present;

                if (hidMisprediction || faceDetectedMisprediction)
                {
                    await IncrementMispredictionCount();

                    logger.LogTrace("{ClassName}.{MethodName}({Event}) MispredictionCount = {MispredictionCount}, reporting capability",
                        nameof(AdaptiveDimmingFeature),
                        nameof(HandlePresentOrInvalid),
                        evt,
                        currentState.MispredictionCount);
                }
                else
                {
                    logger.LogTrace("{ClassName}.{MethodName}({Event}) Misprediction not triggered due to policy",
                        nameof(AdaptiveDimmingFeature),
                        nameof(HandlePresentOrInvalid),
                        evt);
                }
            }

            // Invalid presence cancels any pending reset and keeps the count; sensor Present arms
            // the reset timer; other sensor levels leave the timer as it is.
            if (evt.CombinedPresence == HumanPresenceEvent.PresenceLevel.Invalid)
            {
                await mispredictionResetTimer.Cancel();
            }
            else if (evt.SensorPresence == HumanPresenceEvent.PresenceLevel.Present)
            {
                // The reset wait is one step above the current count, capped at 4. For example, a
                // count of 1 gives index 2, so with defaults the count clears after 60000 ms
                // unless cancelled; a count of 4 stays at index 4, 300000 ms.
                var waitInterval = currentOptions.MispredictionIndexToWaitTime(Math.Min(currentState.MispredictionCount + 1, MAX_MISPREDICTION_COUNT));
                await mispredictionResetTimer.Start(waitInterval);
            }

            // Dimming stops on every pass that gets this far, whether or not a misprediction was
            // counted.
            await StopAdaptiveDimming(stoppingToken);
            var okToDim = await OkToDim(currentOptions, stoppingToken);
            actor.OkToDim = okToDim;

            logger.LogTrace($"{nameof(AdaptiveDimmingFeature)}.{nameof(HandlePresentOrInvalid)}({evt.SensorPresence})," +
                $"{(evt.PrimaryFaceRecognized ? "Registered" : "Not Registered")} ended.");
        }

        /// <summary>
        /// Stores the in-call flag and refreshes only when it changes; the flag affects dimming
        /// only when EnableAudioMode is set.
        /// </summary>
        private async void HandleCall(object? sender, CallEvent evt)
        {
            try
            {
                await stateLock.WaitAsync(serviceShutdownToken);
                try
                {
                    logger.LogTrace($"{nameof(AdaptiveDimmingFeature)}.{nameof(HandleCall)}({evt}) started.");
                    if (userInCall != evt.UserInCall)
                    {
                        userInCall = evt.UserInCall;
                        await RefreshAdaptiveDimming(serviceShutdownToken);
                    }
                }
                finally
                {
                    stateLock.Release();
                }
            }
            catch (Exception e)
            {
                logger.LogError($"{nameof(AdaptiveDimmingFeature)}.{nameof(HandleCall)}({evt}) Error handling call event: {e}");
            }
        }

        /// <summary>
        /// On a change, subscriptions are refreshed first so the sensor handlers follow the new
        /// flag, and then dimming is refreshed.
        /// </summary>
        private async void HandleCstEnableDisable(object? sender, EnableDisableChangeEvent changeEvent)
        {
            try
            {
                await stateLock.WaitAsync(serviceShutdownToken);
                try
                {
                    logger.LogTrace("{ClassName}.{MethodName}({Event}) Started...", nameof(AdaptiveDimmingFeature), nameof(HandleCstEnableDisable), changeEvent.CstEnabled);
                    if (cstEnabled != changeEvent.CstEnabled)
                    {
                        cstEnabled = changeEvent.CstEnabled;
                        await RefreshSensorSubscription(options.GetConfig());
                        await RefreshAdaptiveDimming(serviceShutdownToken);
                    }
                }
                finally
                {
                    stateLock.Release();
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "{ClassName}.{MethodName}({Event}) Error updating enable/disable status! {Exception}", nameof(AdaptiveDimmingFeature), nameof(HandleCstEnableDisable), changeEvent.CstEnabled, e);
            }
        }

        /// <summary>
        /// Stored and acted on only when it changes; the monitor blocks dimming only when
        /// EnableAdaptiveDimmingWithExternalMonitor is false.
        /// </summary>
        private async void HandleExternalMonitor(object? sender, ExternalMonitorEvent evt)
        {
            try
            {
                await stateLock.WaitAsync(serviceShutdownToken);
                try
                {
                    logger.LogTrace("{ClassName}.{MethodName}({Event}) started", nameof(AdaptiveDimmingFeature), nameof(HandleExternalMonitor), evt.hasExternalMonitor);
                    if (externalMonitorConnected != evt.hasExternalMonitor)
                    {
                        externalMonitorConnected = evt.hasExternalMonitor;
                        await RefreshAdaptiveDimming(serviceShutdownToken);
                    }
                }
                finally
                {
                    stateLock.Release();
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "{ClassName}.{MethodName}() Error handling external monitor change: {Exception}", nameof(AdaptiveDimmingFeature), nameof(HandleExternalMonitor), e);
            }
        }

        /// <summary>
        /// A null event returns before taking the lock. Locking the session zeroes the
        /// misprediction count; unlocking changes nothing, and no dimming refresh follows either
        /// way.
        /// </summary>
        private async void HandleSessionLock(object? sender, SessionLockEvent? evt)
        {
            if (evt is null)
            {
                return;
            }

            try
            {
                await stateLock.WaitAsync(serviceShutdownToken);
                try {

                    logger.LogTrace("{ClassName}.{MethodName}({Event}) started", nameof(AdaptiveDimmingFeature), nameof(HandleSessionLock), evt.SessionLocked);
                    if (evt.SessionLocked)
                    {
                        ResetMispredictionCount();
                    }
                }
                finally
                {
                    stateLock.Release();
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "{ClassName}.{MethodName}() Error handling session lock event: {Exception}", nameof(AdaptiveDimmingFeature), nameof(HandleSessionLock), e);
            }
        }

        /// <summary>
        /// Acts when the active sensor or attention capability differs from state. Losing
        /// capability on a valid sensor only republishes policy presence, which becomes null
        /// because GetPolicyPresence requires AttentionCapable. Losing it with an invalid sensor
        /// also stops dimming first, and any attention-capable result refreshes dimming.
        /// </summary>
        private async void HandleSensorChange(object? sender, BiometricPresenceSensorChangeEvent sensorChangeEvent)
        {
            try
            {
                await stateLock.WaitAsync(serviceShutdownToken);
                try
                {
                    logger.LogTrace("{ClassName}.{MethodName}({Sensor}) started", nameof(AdaptiveDimmingFeature), nameof(HandleSensorChange), sensorChangeEvent.sensor);

                    if ((currentState.ActiveSensor != sensorChangeEvent.sensor) ||
                            (currentState.AttentionCapable != sensorChangeEvent.AttentionCapable))
                    {
                        // Captured before the overwrite, to detect a true-to-false transition.
                        var wasCapable = currentState.AttentionCapable;
                        currentState.AttentionCapable = sensorChangeEvent.AttentionCapable;
                        currentState.ActiveSensor = sensorChangeEvent.sensor;

                        if ((wasCapable == true) &&
                                (sensorChangeEvent.AttentionCapable == false) &&
                                (sensorChangeEvent.sensor.IsInvalid() == false))
                        {
                            var okToDimPerPolicy = await GetAndPublishPolicyPresence(options.GetConfig(), serviceShutdownToken);
                        }
                        else if (sensorChangeEvent.AttentionCapable == false)
                        {
                            await StopAdaptiveDimming(serviceShutdownToken);
                            var okToDimPerPolicy = await GetAndPublishPolicyPresence(options.GetConfig(), serviceShutdownToken);
                        }
                        else
                        {
                            await RefreshAdaptiveDimming(serviceShutdownToken);
                        }
                    }
                }
                finally
                {
                    stateLock.Release();
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "{ClassName}.{MethodName}() Error handling sensor change event: {Exception}", nameof(AdaptiveDimmingFeature), nameof(HandleSensorChange), e);
            }
        }

        /// <summary>
        /// Stored and refreshed only when it changes; display-required blocks dimming only when
        /// PowerRequest is set.
        /// </summary>
        private async void HandleDisplayRequired(object? sender, DisplayRequiredEvent evt)
        {
            try
            {
                await stateLock.WaitAsync(serviceShutdownToken);
                try
                {
                    logger.LogTrace("{ClassName}.{MethodName}({Event}) started", nameof(AdaptiveDimmingFeature), nameof(HandleDisplayRequired), evt.required);
                    if (displayRequired != evt.required)
                    {
                        displayRequired = evt.required;
                        await RefreshAdaptiveDimming(serviceShutdownToken);
                    }
                }
                finally
                {
                    stateLock.Release();
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "{ClassName}.{MethodName}() Error handling display required change: {Exception}", nameof(AdaptiveDimmingFeature), nameof(HandleDisplayRequired), e);
            }
        }

        /// <summary>
        /// On a change, subscriptions are refreshed before dimming, because standby unsubscribes
        /// the sensor handlers; OkToDim and the start gate both refuse dimming during standby.
        /// </summary>
        private async void HandleConnectedStandby(object? sender, ConnectedStandbyEvent connectedStandbyEvent)
        {
            try
            {
                await stateLock.WaitAsync(serviceShutdownToken);
                try
                {
                    if (inConnectedStandby != connectedStandbyEvent.enteredConnectedStandby)
                    {
                        logger.LogTrace("{ClassName}.{MethodName}({Event}) Updating CS status...", nameof(AdaptiveDimmingFeature), nameof(HandleConnectedStandby), connectedStandbyEvent.enteredConnectedStandby);
                        inConnectedStandby = connectedStandbyEvent.enteredConnectedStandby;
                        await RefreshSensorSubscription(options.GetConfig());
                        await RefreshAdaptiveDimming(serviceShutdownToken);
                    }
                }
                finally
                {
                    stateLock.Release();
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "{ClassName}.{MethodName}() Error handling CS event: {Exception}", nameof(AdaptiveDimmingFeature), nameof(HandleConnectedStandby), e);
            }
        }

        /// <summary>
        /// Acts only when the raw status changes. A negative effective result cancels the reset
        /// timer and counts a misprediction if the window is open; a negative raw result while HID
        /// is ignored is only logged. Dimming is refreshed on every change.
        /// </summary>
        private async void HandleCorrelationChange(object? caller, SensorCorrelationEvent correlationEvent)
        {
            try
            {
                await stateLock.WaitAsync(serviceShutdownToken);
                try
                {
                    logger.LogTrace("{ClassName}.{MethodName}({Event}) started", nameof(AdaptiveDimmingFeature), nameof(HandleCorrelationChange), correlationEvent.CorrelationIsPositive);
                    if(correlationStatus != correlationEvent.CorrelationIsPositive)
                    {
                        correlationStatus = correlationEvent.CorrelationIsPositive;
                        // Uses the effective result, so with IgnoreHidInput set a negative
                        // correlation never counts as a misprediction.
                        if (!CorrelationIsPositive())
                        {
                            await mispredictionResetTimer.Cancel();
                            if (!mispredictionTimer.Completed)
                            {
                                await IncrementMispredictionCount();
                                logger.LogTrace("{ClassName}.{MethodName}({Event}) MispredictionCount = {MispredictionCount}, reporting capability",
                                    nameof(AdaptiveDimmingFeature),
                                    nameof(HandleCorrelationChange),
                                    correlationStatus,
                                    currentState.MispredictionCount);
                            }
                        }
                        else if (!correlationStatus)
                        {
                            logger.LogTrace($"{nameof(AdaptiveDimmingFeature)}.{nameof(HandleCorrelationChange)}() HID is currently ignored, not applying misprediction checks");
                        }
                        await RefreshAdaptiveDimming(serviceShutdownToken);
                    }
                }
                finally
                {
                    stateLock.Release();
                }
            }
            catch (Exception e)
            {
                logger.LogError(e,  "{ClassName}.{MethodName}() Error handling correlation event: {Exception}", nameof(AdaptiveDimmingFeature), nameof(HandleCorrelationChange), e);
            }
        }

        /// <summary>
        /// Stores the flag outside stateLock and runs the full RefreshAdaptiveDimmingFeature, which
        /// zeroes the count and resubscribes or unsubscribes the sensor handlers. The refresh runs
        /// even when the flag is unchanged.
        /// </summary>
        private async void HandleOsSensingActiveChanged(object? sender, OsSensingActiveEvent? evt)
        {
            if (evt == null)
            {
                return;
            }

            isHupEnabled = evt.isHupEnabled;
            logger?.LogTrace($"{nameof(AdaptiveDimmingFeature)}.{nameof(HandleOsSensingActiveChanged)}() Hup {(isHupEnabled? "is" : "is not")} enabled.");

            await RefreshAdaptiveDimmingFeature(options.GetConfig(), serviceShutdownToken);
        }

        /// <summary>
        /// Records whether Face ID is both supported and enrolled. No refresh follows, so the new
        /// value takes effect on the next presence event or refresh.
        /// </summary>
        private async void HandleFaceIdCapabilities(
            object? caller,
            FaceIdCapabilityChangedEvent evt)
        {
            if (evt == null)
            {
                return;
            }

            try
            {
                await stateLock.WaitAsync(serviceShutdownToken);
                try
                {
                    logger?.LogTrace($"{nameof(AdaptiveDimmingFeature)}.{nameof(HandleFaceIdCapabilities)}({evt}) Started...");
                    bool capable = evt.faceIdCapability.FaceIdSupported &&
                        evt.faceIdCapability.FaceIdEnrolled;
                    if (isFaceIdCapable != capable)
                    {
                        isFaceIdCapable = capable;
                        logger?.LogTrace($"{nameof(AdaptiveDimmingFeature)}.{nameof(HandleFaceIdCapabilities)}() FaceId {(isFaceIdCapable? "is" : "is not")} capable.");
                    }
                }
                finally
                {
                    stateLock.Release();
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "{ClassName}.{MethodName}() Error handling Face ID capabilities: {Exception}", nameof(AdaptiveDimmingFeature), nameof(HandleFaceIdCapabilities), e);
            }
        }
        
        /// <summary>
        /// Handlers for inputs tracked for the whole run, so their cached flags stay current while
        /// the sensor handlers are unsubscribed.
        /// </summary>
        private async Task RegisterPersistentEventHandlers()
        {
            await externalMonitorEventSource.RegisterEventHandler(HandleExternalMonitor);
            await connectedStandbyEventSource.RegisterEventHandler(HandleConnectedStandby);
            await sessionLockEventSource.RegisterEventHandler(HandleSessionLock);
            await callEventSource.RegisterEventHandler(HandleCall);
            await enableDisableEventSource.RegisterEventHandler(HandleCstEnableDisable);
            await osSensingActiveEventSource.RegisterEventHandler(HandleOsSensingActiveChanged);
        }

        private async Task UnregisterPersistentEventHandlers()
        {
            await externalMonitorEventSource.UnregisterEventHandler(HandleExternalMonitor);
            await connectedStandbyEventSource.UnregisterEventHandler(HandleConnectedStandby);
            await sessionLockEventSource.UnregisterEventHandler(HandleSessionLock);
            await callEventSource.UnregisterEventHandler(HandleCall);
            await enableDisableEventSource.UnregisterEventHandler(HandleCstEnableDisable);
            await osSensingActiveEventSource.UnregisterEventHandler(HandleOsSensingActiveChanged);
        }

        /// <summary>
        /// Sensor-driven handlers, registered only when RefreshSensorSubscription finds dimming
        /// possible.
        /// </summary>
        private async Task RegisterEventHandlers()
        {
            await sensorChangeEventSource.RegisterEventHandler(HandleSensorChange);
            await humanPresenceEventSource.RegisterEventHandler(HandlePresence);
            await correlationEventSource.RegisterEventHandler(HandleCorrelationChange);
            await displayRequiredEventSource.RegisterEventHandler(HandleDisplayRequired);
            await faceIdCapabilityEventSource.RegisterEventHandler(HandleFaceIdCapabilities);
        }

        /// <summary>
        /// Also resets the cached sensor inputs, so stale presence or correlation is not reused
        /// after the handlers are registered again.
        /// </summary>
        private async Task UnregisterEventHandlers()
        {
            await sensorChangeEventSource.UnregisterEventHandler(HandleSensorChange);
            await humanPresenceEventSource.UnregisterEventHandler(HandlePresence);
            await correlationEventSource.UnregisterEventHandler(HandleCorrelationChange);
            await displayRequiredEventSource.UnregisterEventHandler(HandleDisplayRequired);
            await faceIdCapabilityEventSource.UnregisterEventHandler(HandleFaceIdCapabilities);
            ResetState();
        }

        private void ResetState()
        {
            // Invalid presence with no recognized face makes IsHumanDisengaged false and the
            // policy level Invalid until a new presence event arrives.
            currentState.LastPresenceLevel = (HumanPresenceEvent.PresenceLevel.Invalid, HumanPresenceEvent.PresenceLevel.Invalid, false);
            correlationStatus = true;
            displayRequired = false;
            isFaceIdCapable = false;
        }

        /// <summary>
        /// Subscribes the sensor handlers when CST is on, AD is enabled, the system is not in
        /// standby and HUP is off; otherwise it unsubscribes them. Errors are logged at trace level
        /// and not rethrown.
        /// </summary>
        private async Task RefreshSensorSubscription(Options currentOptions)
        {
            try
            {
                if (cstEnabled &&
                        currentOptions.ADEnabled &&
                        !inConnectedStandby &&
                        !isHupEnabled)
                {
                    logger.LogTrace($"{nameof(AdaptiveDimmingFeature)}.{nameof(RefreshSensorSubscription)}() OK to subscribe to event sources - registering (if not registered)");
                    await RegisterEventHandlers();
                }
                else
                {
                    logger.LogTrace($"{nameof(AdaptiveDimmingFeature)}.{nameof(RefreshSensorSubscription)}() Not OK to subscribe event sources - unregistering (if registered)");
                    await UnregisterEventHandlers();
                }
            }
            catch (Exception e)
            {
                logger.LogTrace(e, "{ClassName}.{MethodName}() Error refreshing sensor subscription: {Exception}", nameof(AdaptiveDimmingFeature), nameof(RefreshSensorSubscription), e);
            }
        }

        /// <summary>
        /// Startup stores the token, registers the persistent handlers, sets the first sensor
        /// subscription under stateLock, attaches the options listener and reports the initial
        /// state, then waits for shutdown. The finally block unregisters both handler groups.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                logger.LogTrace($"{nameof(AdaptiveDimmingFeature)}.{nameof(ExecuteAsync)}() started.");

                // Stored before any registration, because the handlers wait on this token.
                this.serviceShutdownToken = stoppingToken;
                await RegisterPersistentEventHandlers();

                // Taken under the lock because the persistent handlers may already be running.
                await stateLock.WaitAsync(stoppingToken);
                try
                {
                    await RefreshSensorSubscription(options.GetConfig());
                }
                finally
                {
                    stateLock.Release();
                }

                using CallbackContainer container = new CallbackContainer(loggerFactory);

                // Both using declarations stay in scope until the await on the stopping token
                // below returns, so option callbacks remain attached for the whole run.
                using var optionsListener = options.GetChangeListener();

                // Each option change reaches HandleOptionsChange through the container.
                container.AddCallback(optionsListener.Reader, HandleOptionsChange);

                // Publishes the starting state once before waiting.
                await ReportFeatureStateChanged();
                logger.LogTrace($"{nameof(AdaptiveDimmingFeature)}.{nameof(ExecuteAsync)}() initialization complete.");

                await stoppingToken;
            }
            finally
            {
                // Unregistering the sensor handlers also calls ResetState.
                await UnregisterEventHandlers();
                await UnregisterPersistentEventHandlers();
                logger.LogTrace($"{nameof(AdaptiveDimmingFeature)}.{nameof(ExecuteAsync)}() stopped.");
            }
        }

        /// <summary>
        /// Called by the adaptive refresh component; writes directly into the state outside
        /// stateLock.
        /// </summary>
        public void ReportAdaptiveRefreshCapabilityChange(bool lowRefreshRateCapable, bool zeroRefreshRateCapable)
        {
            currentState.LowRefreshRateCapable = lowRefreshRateCapable;
            currentState.ZeroRefreshRateCapable = zeroRefreshRateCapable;
        }

        /// <summary>
        /// Called by the touch-pause-scan component; writes directly into the state outside
        /// stateLock.
        /// </summary>
        public void ReportTouchPauseScanCapabilityChange(bool capable)
        {
            currentState.TouchPauseScanCapable = capable;
        }

        /// <summary>
        /// Feature configuration, cloned for per-property updates and normalized against ranges;
        /// Equals and GetHashCode cover the same fields.
        /// </summary>
        public class Options : IFeatureConfig, ICloneable
        {
            // CST Options
            public bool ADEnabled { get; set; } = true;

            /// <summary>
            /// When set, presence uses the sensor level only and correlation is treated as
            /// positive.
            /// </summary>
            public bool IgnoreHidInput { get; set; }

            /// <summary>
            /// The default of true means an external monitor does not block dimming.
            /// </summary>
            public bool EnableAdaptiveDimmingWithExternalMonitor { get; set; } = true;

            public bool LowRefreshRateEnabled { get; set; }

            public bool ZeroRefreshRateEnabled { get; set; }

            public bool TouchPauseScanEnabled { get; set; }

            /// <summary>
            /// Makes a display-required request block dimming.
            /// </summary>
            public bool PowerRequest { get; set; }

            /// <summary>
            /// Makes an active call block dimming.
            /// </summary>
            public bool EnableAudioMode { get; set; }

            /// <summary>
            /// Pre-dim waits in milliseconds, used while the misprediction count is 0.
            /// </summary>
            public int DisengagedDimWaitTime { get; set; } = DEFAULT_DISENGAGED_DIM_WAIT_TIME;
            
            public int NotPresentDimWaitTime { get; set; } = DEFAULT_NOT_PRESENT_DIM_WAIT_TIME;

            // Misprediction Algorithm Options

            public bool MispredictionFaceDetection { get; set; } = true;

            /// <summary>
            /// Passed to the actor inside Options; this class times its window with the value sent
            /// by the actor's OnDimStarted event.
            /// </summary>
            public int MispredictionTimeWindow { get; set; } = DEFAULT_MISPREDICTION_TIME_WINDOW;

            /// <summary>
            /// Waits selected by MispredictionIndexToWaitTime for counts 1 to 4.
            /// </summary>
            public int Misprediction1DimWaitTime { get; set; } = DEFAULT_MISPREDICTION_1_DIM_WAIT_TIME;

            public int Misprediction2DimWaitTime { get; set; } = DEFAULT_MISPREDICTION_2_DIM_WAIT_TIME;

            public int Misprediction3DimWaitTime { get; set; } = DEFAULT_MISPREDICTION_3_DIM_WAIT_TIME;

            public int Misprediction4DimWaitTime { get; set; } = DEFAULT_MISPREDICTION_4_DIM_WAIT_TIME;

            // Implementation Options

            public int DimmingInterval { get; set; } = DEFAULT_DIMMING_INTERVAL;

            // Backwards Compatibility. If specified, migrate this value to DisengagedDimTarget
            [JsonProperty(Required = Required.Default)]
            public int DimTarget { get; set; } = -1;

            /// <summary>
            /// The legacy DimTarget above defaults to -1, which MigrateDimTarget ignores, so only
            /// stored values from 0 to 100 override this target.
            /// </summary>
            [JsonProperty(Required = Required.Default)]
            public int DisengagedDimTarget { get; set; } = DEFAULT_DISENGAGED_DIM_TARGET;

            /// <summary>
            /// Follows the ShouldSerialize naming pattern for DimTarget and returns false.
            /// </summary>
            [System.Reflection.Obfuscation(Exclude = true)]
            public static bool ShouldSerializeDimTarget()
            {
                return false;
            }

            public int NotPresentDimTarget { get; set; } = DEFAULT_NOT_PRESENT_DIM_TARGET;

            /// <summary>
            /// Builds the client settings, filling DimTarget from DisengagedDimTarget rather than
            /// from the stored DimTarget.
            /// </summary>
            public FeatureSetting AsClientFeatureSetting()
            {
                FeatureSetting settings = new AdaptiveDimmingFeatures
                {
                    ADEnabled = ADEnabled,
                    IgnoreHidInput = IgnoreHidInput,
                    ZeroRefreshRateEnabled = ZeroRefreshRateEnabled,
                    LowRefreshRateEnabled = LowRefreshRateEnabled,
                    TouchPauseScanEnabled = TouchPauseScanEnabled,
                    PowerRequest = PowerRequest,
                    EnableAudioMode = EnableAudioMode,
                    EnableAdaptiveDimmingWithExternalMonitor = EnableAdaptiveDimmingWithExternalMonitor,

                    MispredictionFaceDetection = MispredictionFaceDetection,
                    MispredictionTimeWindow = MispredictionTimeWindow,
                    Misprediction1DimWaitTime = Misprediction1DimWaitTime,
                    Misprediction2DimWaitTime = Misprediction2DimWaitTime,
                    Misprediction3DimWaitTime = Misprediction3DimWaitTime,
                    Misprediction4DimWaitTime = Misprediction4DimWaitTime,

                    DimmingInterval = DimmingInterval,

                    DimTarget = DisengagedDimTarget,
                    DisengagedDimTarget = DisengagedDimTarget,
                    NotPresentDimTarget = NotPresentDimTarget,

                    DisengagedDimWaitTime = DisengagedDimWaitTime,
                    NotPresentDimWaitTime = NotPresentDimWaitTime

                };

                return settings;
            }

            /// <summary>
            /// Returns a modified clone with one property set from a client value and leaves this
            /// instance unchanged. Null values, unsupported properties and failed conversions all
            /// return null. For example, AdaptiveDimmingDimTarget with 40 sets DisengagedDimTarget,
            /// NotPresentDimTarget and DimTarget to 40.
            /// </summary>
            public IFeatureConfig? UpdateOptionFromFeatureProperty(FeatureProperty featureProperty, object propertyValue)
            {
                // Clone does not copy DimTarget, so the copy starts at -1 unless a dim target case
                // sets it.
                Options updatedOptions = (Options) this.Clone();

                try
                {
                    if (propertyValue is null)
                    {
                        throw new NotImplementedException();
                    }

                    switch (featureProperty)
                    {
                        case FeatureProperty.AdaptiveDimmingMispredictionFaceDetection:
                            updatedOptions.MispredictionFaceDetection = Convert.ToBoolean(propertyValue);
                            break;
                        case FeatureProperty.AdaptiveDimmingMispredictionTimeWindow:
                            updatedOptions.MispredictionTimeWindow = Convert.ToInt32(propertyValue);
                            break;
                        case FeatureProperty.AdaptiveDimmingMisprediction1DimWaitTime:
                            updatedOptions.Misprediction1DimWaitTime = Convert.ToInt32(propertyValue);
                            break;
                        case FeatureProperty.AdaptiveDimmingMisprediction2DimWaitTime:
                            updatedOptions.Misprediction2DimWaitTime = Convert.ToInt32(propertyValue);
                            break;
                        case FeatureProperty.AdaptiveDimmingMisprediction3DimWaitTime:
                            updatedOptions.Misprediction3DimWaitTime = Convert.ToInt32(propertyValue);
                            break;
                        case FeatureProperty.AdaptiveDimmingMisprediction4DimWaitTime:
                            updatedOptions.Misprediction4DimWaitTime = Convert.ToInt32(propertyValue);
                            break;
                        case FeatureProperty.AdaptiveDimmingDimmingInterval:
                            updatedOptions.DimmingInterval = Convert.ToInt32(propertyValue);
                            break;
                        case FeatureProperty.AdaptiveDimmingDimTarget:
                            updatedOptions.DisengagedDimTarget = Convert.ToInt32(propertyValue);
                            updatedOptions.NotPresentDimTarget = updatedOptions.DisengagedDimTarget;
                            updatedOptions.DimTarget = updatedOptions.DisengagedDimTarget;
                            break;
                        // Unlike the combined dim target case, NotPresentDimTarget keeps its
                        // previous value.
                        case FeatureProperty.AdaptiveDimmingDisengagedDimTarget:
                            updatedOptions.DisengagedDimTarget = Convert.ToInt32(propertyValue);
                            updatedOptions.DimTarget = updatedOptions.DisengagedDimTarget;
                            break;
                        case FeatureProperty.AdaptiveDimmingNotPresentDimTarget:
                            updatedOptions.NotPresentDimTarget = Convert.ToInt32(propertyValue);
                            break;
                        case FeatureProperty.AdaptiveDimmingDisengagedDimWaitTime:
                            updatedOptions.DisengagedDimWaitTime = Convert.ToInt32(propertyValue);
                            break;
                        case FeatureProperty.AdaptiveDimmingFeatureEnabled:
                            updatedOptions.ADEnabled = Convert.ToBoolean(propertyValue);
                            break;
                        case FeatureProperty.AdaptiveDimmingEnableWithExternalMonitor:
                            updatedOptions.EnableAdaptiveDimmingWithExternalMonitor = Convert.ToBoolean(propertyValue);
                            break;
                        case FeatureProperty.AdaptiveDimmingIgnoreHidInput:
                            updatedOptions.IgnoreHidInput = Convert.ToBoolean(propertyValue);
                            break;
                        case FeatureProperty.AdaptiveDimmingNotPresentDimWaitTime:
                            updatedOptions.NotPresentDimWaitTime = Convert.ToInt32(propertyValue);
                            break;
                        case FeatureProperty.AdaptiveDimmingPowerRequest:
                            updatedOptions.PowerRequest = Convert.ToBoolean(propertyValue);
                            break;
                        case FeatureProperty.AdaptiveDimmingEnableAudioMode:
                            updatedOptions.EnableAudioMode = Convert.ToBoolean(propertyValue);
                            break;
                        case FeatureProperty.AdaptiveDimmingZeroRefreshRateEnabled:
                            updatedOptions.ZeroRefreshRateEnabled = Convert.ToBoolean(propertyValue);
                            break;
                        case FeatureProperty.AdaptiveDimmingLowRefreshRateEnabled:
                            updatedOptions.LowRefreshRateEnabled = Convert.ToBoolean(propertyValue);
                            break;
                        case FeatureProperty.AdaptiveDimmingTouchPauseScanEnabled:
                            updatedOptions.TouchPauseScanEnabled = Convert.ToBoolean(propertyValue);
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                }
                catch (Exception)
                {
                    // Exception updating feature property
                    return null;
                }

                return updatedOptions;
            }

            /// <summary>
            /// Copies every setting except DimTarget.
            /// </summary>
            public object Clone()
            {
                Options clone = new Options
                {
                    ADEnabled = this.ADEnabled,
                    IgnoreHidInput = this.IgnoreHidInput,
                    ZeroRefreshRateEnabled = this.ZeroRefreshRateEnabled,
                    LowRefreshRateEnabled = this.LowRefreshRateEnabled,
                    TouchPauseScanEnabled = this.TouchPauseScanEnabled,
                    EnableAdaptiveDimmingWithExternalMonitor = this.EnableAdaptiveDimmingWithExternalMonitor,

                    PowerRequest = this.PowerRequest,
                    EnableAudioMode = this.EnableAudioMode,
                    MispredictionFaceDetection = this.MispredictionFaceDetection,
                    MispredictionTimeWindow = this.MispredictionTimeWindow,

                    Misprediction1DimWaitTime = this.Misprediction1DimWaitTime,
                    Misprediction2DimWaitTime = this.Misprediction2DimWaitTime,
                    Misprediction3DimWaitTime = this.Misprediction3DimWaitTime,
                    Misprediction4DimWaitTime = this.Misprediction4DimWaitTime,

                    DimmingInterval = this.DimmingInterval,

                    DisengagedDimTarget = this.DisengagedDimTarget,
                    NotPresentDimTarget = this.NotPresentDimTarget,

                    DisengagedDimWaitTime = this.DisengagedDimWaitTime,
                    NotPresentDimWaitTime = this.NotPresentDimWaitTime
                };

                return clone;
            }

            /// <summary>
            /// Copies a legacy DimTarget into DisengagedDimTarget when it lies between 0 and 100;
            /// the default -1 and out-of-range values are ignored.
            /// </summary>
            private void MigrateDimTarget()
            {
                int dimTarget = DimTarget;
                if (dimTarget >= 0 && dimTarget <= 100)
                {
                    DisengagedDimTarget = DimTarget;
                }
            }

            /// <summary>
            /// Normalizes each numeric option against its range and default. Migration runs first,
            /// so a legacy DimTarget is normalized as DisengagedDimTarget. For example, DimTarget
            /// 30 with DisengagedDimTarget 1 leaves both holding the normalized result of 30.
            /// </summary>
            public void Normalize()
            {
                MigrateDimTarget();

                MispredictionTimeWindow = OptionsValidator.NormalizeNumericOption(
                    MispredictionTimeWindow, OPTION_MILLISECOND_MIN, OPTION_MILLISECOND_MAX, DEFAULT_MISPREDICTION_TIME_WINDOW);

                Misprediction1DimWaitTime = OptionsValidator.NormalizeNumericOption(
                    Misprediction1DimWaitTime, OPTION_MILLISECOND_MIN, OPTION_MILLISECOND_MAX, DEFAULT_MISPREDICTION_1_DIM_WAIT_TIME);

                Misprediction2DimWaitTime = OptionsValidator.NormalizeNumericOption(
                    Misprediction2DimWaitTime, OPTION_MILLISECOND_MIN, OPTION_MILLISECOND_MAX, DEFAULT_MISPREDICTION_2_DIM_WAIT_TIME);

                Misprediction3DimWaitTime = OptionsValidator.NormalizeNumericOption(
                    Misprediction3DimWaitTime, OPTION_MILLISECOND_MIN, OPTION_MILLISECOND_MAX, DEFAULT_MISPREDICTION_3_DIM_WAIT_TIME);

                Misprediction4DimWaitTime = OptionsValidator.NormalizeNumericOption(
                    Misprediction4DimWaitTime, OPTION_MILLISECOND_MIN, OPTION_MILLISECOND_MAX, DEFAULT_MISPREDICTION_4_DIM_WAIT_TIME);

                DimmingInterval = OptionsValidator.NormalizeNumericOption(
                    DimmingInterval, OPTION_MILLISECOND_MIN, OPTION_MILLISECOND_MAX, DEFAULT_DIMMING_INTERVAL);

                DisengagedDimTarget = OptionsValidator.NormalizePercentageOption(
                    DisengagedDimTarget, DEFAULT_DISENGAGED_DIM_TARGET);
                // Keeps DimTarget equal to the normalized target, so a later Normalize migrates
                // the same value.
                DimTarget = DisengagedDimTarget;

                NotPresentDimTarget = OptionsValidator.NormalizePercentageOption(
                    NotPresentDimTarget, DEFAULT_NOT_PRESENT_DIM_TARGET);

                DisengagedDimWaitTime = OptionsValidator.NormalizeNumericOption(
                    DisengagedDimWaitTime, OPTION_MILLISECOND_MIN, OPTION_MILLISECOND_MAX, DEFAULT_DISENGAGED_DIM_WAIT_TIME);

                NotPresentDimWaitTime = OptionsValidator.NormalizeNumericOption(
                    NotPresentDimWaitTime, OPTION_MILLISECOND_MIN, OPTION_MILLISECOND_MAX, DEFAULT_NOT_PRESENT_DIM_WAIT_TIME);
            }

            public void SetFromClientFeatureSetting(FeatureSetting settings)
            {
                throw new NotImplementedException();
            }

            public Tuple<bool, string> Validate()
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Maps a misprediction count to its wait: counts 1, 2 and 3 pick their own setting,
            /// any count above 3 uses Misprediction4DimWaitTime, and 0 or a negative count throws
            /// ArgumentException. GetPreDimTimerValue handles a count of 0 separately.
            /// </summary>
            public int MispredictionIndexToWaitTime(int index)
            {
                return index switch
                {
                    1 => this.Misprediction1DimWaitTime,
                    2 => this.Misprediction2DimWaitTime,
                    3 => this.Misprediction3DimWaitTime,
                    _ => (index > 0) ? this.Misprediction4DimWaitTime : throw new ArgumentException("Invalid misprediction count!"),
                };
            }

            /// <summary>
            /// Compares every setting field, including DimTarget.
            /// </summary>
            public override bool Equals(object? obj)
            {
                return obj is Options options &&
                       ADEnabled == options.ADEnabled &&
                       IgnoreHidInput == options.IgnoreHidInput &&
                       ZeroRefreshRateEnabled == options.ZeroRefreshRateEnabled &&
                       LowRefreshRateEnabled == options.LowRefreshRateEnabled &&
                       TouchPauseScanEnabled == options.TouchPauseScanEnabled &&
                       PowerRequest == options.PowerRequest &&
                       EnableAudioMode == options.EnableAudioMode &&
                       EnableAdaptiveDimmingWithExternalMonitor == options.EnableAdaptiveDimmingWithExternalMonitor &&
                       DisengagedDimWaitTime == options.DisengagedDimWaitTime &&
                       NotPresentDimWaitTime == options.NotPresentDimWaitTime &&
                       MispredictionFaceDetection == options.MispredictionFaceDetection &&
                       MispredictionTimeWindow == options.MispredictionTimeWindow &&
                       Misprediction1DimWaitTime == options.Misprediction1DimWaitTime &&
                       Misprediction2DimWaitTime == options.Misprediction2DimWaitTime &&
                       Misprediction3DimWaitTime == options.Misprediction3DimWaitTime &&
                       Misprediction4DimWaitTime == options.Misprediction4DimWaitTime &&
                       DimmingInterval == options.DimmingInterval &&
                       DimTarget == options.DimTarget &&
                       DisengagedDimTarget == options.DisengagedDimTarget &&
                       NotPresentDimTarget == options.NotPresentDimTarget;
            }

            /// <summary>
            /// Hashes the same fields that Equals compares, so equal options produce the same hash.
            /// </summary>
            public override int GetHashCode()
            {
                var hashCode = new HashCode();
                hashCode.Add(ADEnabled);
                hashCode.Add(IgnoreHidInput);
                hashCode.Add(ZeroRefreshRateEnabled);
                hashCode.Add(LowRefreshRateEnabled);
                hashCode.Add(TouchPauseScanEnabled);
                hashCode.Add(PowerRequest);
                hashCode.Add(EnableAudioMode);
                hashCode.Add(EnableAdaptiveDimmingWithExternalMonitor);
                hashCode.Add(DisengagedDimWaitTime);
                hashCode.Add(NotPresentDimWaitTime);
                hashCode.Add(MispredictionFaceDetection);
                hashCode.Add(MispredictionTimeWindow);
                hashCode.Add(Misprediction1DimWaitTime);
                hashCode.Add(Misprediction2DimWaitTime);
                hashCode.Add(Misprediction3DimWaitTime);
                hashCode.Add(Misprediction4DimWaitTime);
                hashCode.Add(DimmingInterval);
                hashCode.Add(DimTarget);
                hashCode.Add(DisengagedDimTarget);
                hashCode.Add(NotPresentDimTarget);
                return hashCode.ToHashCode();
            }
        }
    }
}
