/*
 * Turns presence, call, display-required, external-monitor, standby, enable/disable, OS-sensing,
 * correlation and face-ID events into start and stop calls on an IWalkAwayLockActor, and reports a
 * derived policy presence level to an aggregator. ExecuteAsync registers the always-on event
 * sources, subscribes the sensor sources only while the feature may act, and then handles option
 * changes until shutdown. Most handlers take stateLock before touching the shared flags, then
 * re-evaluate through RefreshWalkAwayLock, RefreshWalkAwayLockFeature or ActOnPresence, which read
 * those flags through the OkTo… predicates. When the actor reports a cancelled lock-after-dim, a
 * cooldown of WaitInterval milliseconds starts. Presence changes during the cooldown are only
 * recorded, and a deferred refresh runs when it ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Intel.Cst.Client;
using Intel.Cst.Core.Bus;
using Intel.Cst.Core.Capabilities.Static;
using Intel.Cst.Core.Conf;
using Intel.Cst.Core.EventSource;
using Intel.Cst.Core.Feature.Components;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Feature
{
    /// <summary>
    /// Holds the per-condition flags and the cooldown bookkeeping. The flags are mutated from async
    /// void handlers that may run concurrently, so stateLock is what keeps reads and writes of them
    /// consistent.
    /// </summary>
    internal class WalkAwayLockFeature : BaseFeature
    {
        // Option value default constants
        private const int DEFAULT_PRE_DIM_INTERVAL = 0x7530; // 30s
        private const int DEFAULT_DIMMING_INTERVAL = 5000;   // 5s
        private const int DEFAULT_LOCK_AFTER_DIM_INTERVAL = 60000;  // 1 minute

        /// <summary>
        /// Used as the fallback for NotPresentDimTarget, which Normalize passes to
        /// NormalizePercentageOption rather than to the millisecond range.
        /// </summary>
        private const int DEFAULT_NOT_PRESENT_DIM_TARGET = 0;
        private const int DEFAULT_WAIT_INTERVAL = 5000; // 5 seconds

        // Option limit constants
        internal const int OPTION_MILLISECOND_MIN = 0;
        /// <summary>
        /// Upper bound for every interval option in Normalize: 28,800,000 ms is eight hours.
        /// </summary>
        internal const int OPTION_MILLISECOND_MAX = 28800000;

        private readonly ILogger<WalkAwayLockFeature> logger;
        private readonly ILoggerFactory loggerFactory;
        private readonly IConfigProvider<Options> options;
        private readonly IEventSource<EnableDisableChangeEvent> enableDisableEventSource;
        private readonly IEventSource<HumanPresenceEvent> presenceEventSource;
        private readonly IEventSource<CallEvent> callEventSource;
        private readonly IEventSource<DisplayRequiredEvent> displayRequiredEventSource;
        private readonly IEventSource<ExternalMonitorEvent> externalMonitorEventSource;
        private readonly IEventSource<ConnectedStandbyEvent> connectedStandbyEventSource;
        private readonly IEventSource<HardwareCapabilityAvailableEvent<SensorCapabilities>> sensorCapabilityEventSource;
        private readonly IEventSource<OsSensingActiveEvent> osSensingActiveEventSource;
        private readonly IEventSource<SensorCorrelationEvent> correlationEventSource;
        private readonly IEventSource<SessionActiveEvent> sessionActiveEventSource;
        private readonly IEventSource<FaceIdCapabilityChangedEvent> faceIdCapabilityEventSource;
        private readonly IPolicyPresenceAggregator policyAggregator;
        private readonly IWalkAwayLockActor actor;
        private readonly FaceIdConfiguration faceIdConfiguration;

        /// <summary>
        /// Serializes CooldownTimer runs, so only one run at a time replaces cooldownToken and
        /// waits on the delay.
        /// </summary>
        private readonly SemaphoreSlim cooldownSleepLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards the condition flags, lastPresenceLevel and actor start/stop calls. The refresh
        /// helpers do not take it themselves, so every caller of RefreshWalkAwayLock,
        /// RefreshSensorSubscription and ActOnPresence must already hold it.
        /// </summary>
        private readonly SemaphoreSlim stateLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Its cancellation state doubles as the cooldown flag: IsCancellationRequested == true
        /// means no cooldown is running. A fresh, uncancelled source means one is in progress.
        /// </summary>
        private CancellationTokenSource cooldownToken;
        private readonly WalkAwayLockFeatureState currentState;

        private bool cstEnabled = true;
        private bool externalMonitorConnected;
        /// <summary>
        /// ResetState sets this to Invalid. HandlePresence compares against it to drop repeated
        /// events, and IsHumanAbsent and GetPolicyPresence derive their answers from it.
        /// </summary>
        private HumanPresenceEvent.PresenceLevel lastPresenceLevel;
        private bool isPrimaryFaceRegistered;
        private bool userInCall;
        private bool displayRequired;
        /// <summary>
        /// Set when a refresh is skipped because a cooldown is running. CooldownTimer consumes it
        /// after the delay, and RefreshWalkAwayLockFeature clears it when it cancels the cooldown.
        /// </summary>
        private bool postCooldownRefreshRequired;
        private bool inConnectedStandby;
        /// <summary>
        /// Starts true so that a missing correlation source never blocks starting or dimming.
        /// ResetState restores it to true.
        /// </summary>
        private bool correlationStatus = true;
        /// <summary>
        /// Set from OsSensingActiveEvent. While true, sensor sources are unsubscribed, the
        /// walk-away lock cannot start, dimming is refused and no policy level is produced.
        /// </summary>
        private bool isHupEnabled;
        private bool isFaceIdCapable;
        /// <summary>
        /// Starts true and is set once by HandleSensorCapabilities. Its only reader is ResetState,
        /// where it feeds FeatureCapable.
        /// </summary>
        private bool presenceCapable = true;

        protected override IFeatureState CurrentState => this.currentState;
        /// <summary>
        /// Assigned in ExecuteAsync before any event source is registered. HandleLockAfterDimCancel
        /// is wired in the constructor, though, and would see the default, non-cancellable token if
        /// it fired earlier.
        /// </summary>
        private CancellationToken serviceShutdownToken;
        private readonly IClockDelay cooldownTimer;

        /// <summary>
        /// Updated without stateLock by HandleSessionActive. The actor reads it through the
        /// SessionActiveProvider delegate set in the constructor.
        /// </summary>
        public bool SessionActive { get; private set; }

        /// <summary>
        /// Only stores dependencies and wires the actor. No event source is registered here;
        /// registration waits for ExecuteAsync.
        /// </summary>
        public WalkAwayLockFeature(
            ILoggerFactory loggerFactory,
            IConfigProvider<Options> options,
            IEventSource<HumanPresenceEvent> presenceEventSource,
            IEventSource<CallEvent> callEventSource,
            IEventSource<DisplayRequiredEvent> displayRequiredEventSource,
            IEventSource<ExternalMonitorEvent> externalMonitorEventSource,
            IEventSource<EnableDisableChangeEvent> enableDisableEventSource,
            IEventSource<ConnectedStandbyEvent> connectedStandbyEventSource,
            IEventSource<HardwareCapabilityAvailableEvent<SensorCapabilities>> sensorCapabilityEventSource,
            IEventSource<OsSensingActiveEvent> osSensingActiveEventSource,
            IEventSource<SessionActiveEvent> sessionActiveEventSource,
            IEventSource<FaceIdCapabilityChangedEvent> faceIdCapabilityEventSource,
            IEventSource<SensorCorrelationEvent> correlationEventSource,
            IPolicyPresenceAggregator policyAggregator,
            IClockDelayFactory clockDelayFactory,
            FaceIdConfiguration faceIdConfiguration,
            IWalkAwayLockActor actor)
        {
            this.loggerFactory = loggerFactory;
            logger = loggerFactory.CreateLogger<WalkAwayLockFeature>();
            this.options = options;
            this.presenceEventSource = presenceEventSource;
            this.callEventSource = callEventSource;
            this.displayRequiredEventSource = displayRequiredEventSource;
            this.externalMonitorEventSource = externalMonitorEventSource;
            this.enableDisableEventSource = enableDisableEventSource;
            this.sensorCapabilityEventSource = sensorCapabilityEventSource;
            this.osSensingActiveEventSource = osSensingActiveEventSource;
            this.faceIdCapabilityEventSource = faceIdCapabilityEventSource;
            this.policyAggregator = policyAggregator;
            this.faceIdConfiguration = faceIdConfiguration;
            this.connectedStandbyEventSource = connectedStandbyEventSource;
            this.sessionActiveEventSource = sessionActiveEventSource;
            this.correlationEventSource = correlationEventSource;

            this.actor = actor;
            // The actor raises this when the user engages during the lock-after-dim timer. That is
            // the sole trigger for the cooldown.
            this.actor.OnLockAfterDimCancel += HandleLockAfterDimCancel;
            // A lambda rather than a copied value, so the actor always sees the latest session
            // state on each call.
            this.actor.SessionActiveProvider = () => this.SessionActive;

            // Start the timer in a disabled state
            cooldownToken = new CancellationTokenSource();
            // A cancelled source reads as "no cooldown". Without this, OkToStartWalkAwayLock and
            // OkToDim would return false until a first cooldown had run and ended.
            cooldownToken.Cancel();

            // The cooldown delay goes through this injected clock rather than Task.Delay directly.
            cooldownTimer = clockDelayFactory.CreateClockDelay(nameof(WalkAwayLockFeature), "WaitIntervalTimer");
            // ReportFeatureStateChanged is passed as a callback so that state changes such as
            // FeatureCapable can be published.
            currentState = new WalkAwayLockFeatureState(this.loggerFactory, ReportFeatureStateChanged);
        }

        /// <summary>
        /// These sources stay registered for the whole run of ExecuteAsync. Their events change the
        /// conditions that decide whether the sensor sources below should be subscribed at all.
        /// </summary>
        private async Task RegisterPersistentEventSources()
        { 
            await externalMonitorEventSource.RegisterEventHandler(this.HandleExternalMonitor);
            await connectedStandbyEventSource.RegisterEventHandler(this.HandleConnectedStandby);
            await sessionActiveEventSource.RegisterEventHandler(this.HandleSessionActive);
            await this.callEventSource.RegisterEventHandler(this.HandleCall);
            await this.enableDisableEventSource.RegisterEventHandler(this.HandleCstEnableDisable);
            await this.osSensingActiveEventSource.RegisterEventHandler(this.HandleOsSensingActiveChanged);
        }

        /// <summary>
        /// Mirror of RegisterPersistentEventSources, called only from the finally block of
        /// ExecuteAsync.
        /// </summary>
        private async Task UnregisterPersistentEventSources()
        {
            await externalMonitorEventSource.UnregisterEventHandler(this.HandleExternalMonitor);
            await connectedStandbyEventSource.UnregisterEventHandler(this.HandleConnectedStandby);
            await sessionActiveEventSource.UnregisterEventHandler(this.HandleSessionActive);
            await this.callEventSource.UnregisterEventHandler(this.HandleCall);
            await this.enableDisableEventSource.UnregisterEventHandler(this.HandleCstEnableDisable);
            await osSensingActiveEventSource.UnregisterEventHandler(this.HandleOsSensingActiveChanged);
        }

        /// <summary>
        /// Called on every refresh that allows subscription, so it can run while the handlers are
        /// already registered. How a repeated registration behaves is up to each event source.
        /// </summary>
        private async Task RegisterEventSources()
        {
            await this.presenceEventSource.RegisterEventHandler(this.HandlePresence);
            await this.correlationEventSource.RegisterEventHandler(this.HandleCorrelationChange);
            await this.displayRequiredEventSource.RegisterEventHandler(this.HandleDisplayRequired);
            // HandleSensorCapabilities unregisters itself after the first event that carries a
            // capability.
            await this.sensorCapabilityEventSource.RegisterEventHandler(this.HandleSensorCapabilities);
            await this.faceIdCapabilityEventSource.RegisterEventHandler(this.HandleFaceIdCapabilities);
        }

        /// <summary>
        /// Called whenever the conditions forbid subscription and again at shutdown. Each call ends
        /// with ResetState.
        /// </summary>
        private async Task UnregisterEventSources()
        {
            await this.presenceEventSource.UnregisterEventHandler(this.HandlePresence);
            await this.correlationEventSource.UnregisterEventHandler(this.HandleCorrelationChange);
            await this.displayRequiredEventSource.UnregisterEventHandler(this.HandleDisplayRequired);
            await this.sensorCapabilityEventSource.UnregisterEventHandler(this.HandleSensorCapabilities);
            await this.faceIdCapabilityEventSource.UnregisterEventHandler(this.HandleFaceIdCapabilities);
            // Resetting after unsubscribing drops presence, correlation, display-required and
            // face-ID values that could no longer be updated. A stale NotPresent would otherwise
            // let OkToStartWalkAwayLock pass later.
            ResetState();
        }

        /// <summary>
        /// Runs with stateLock held, except at shutdown. Example for the FeatureCapable line:
        /// presenceCapable = true and isHupEnabled = true gives FeatureCapable = false, while
        /// presenceCapable = true and isHupEnabled = false gives true.
        /// </summary>
        private void ResetState()
        {
            // Invalid makes IsHumanAbsent false, so nothing can start until a real presence event
            // arrives. It also ensures the first non-Invalid event after resubscribing is not
            // discarded as a duplicate by HandlePresence.
            this.lastPresenceLevel = HumanPresenceEvent.PresenceLevel.Invalid;
            this.currentState.FeatureCapable = this.presenceCapable && !this.isHupEnabled;
            this.correlationStatus = true;
            this.displayRequired = false;
            this.isFaceIdCapable = false;
        }

        /// <summary>
        /// Subscribes to the sensor sources when CST is enabled, the options enable the walk-away
        /// lock, the system is not in connected standby and HUP is off. Otherwise it unsubscribes
        /// them, which also resets state. Every caller holds stateLock.
        /// </summary>
        private async Task RefreshSensorSubscription(Options currentOptions, CancellationToken cancellationToken)
        {
            try
            {
                // All four conditions must hold. For example, with WALEnabled = true but
                // inConnectedStandby = true, the else branch unsubscribes and resets presence to
                // Invalid.
                if (this.cstEnabled &&
                    currentOptions.WALEnabled &&
                    !this.inConnectedStandby &&
                    !this.isHupEnabled)
                {
                    this.logger.LogTrace("WalkAwayLockFeature.RefreshSensorSubscription() OK to subscribe to event sources - registering (if not registered).");
                    await RegisterEventSources();
                }
                else
                {
                    this.logger.LogTrace("WalkAwayLockFeature.RefreshSensorSubscription() Not OK to subscribe event sources - unregistering (if registered).");
                    await UnregisterEventSources();
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so the caller's subsequent refresh steps still
                // run and the lock is still released in its finally block.
                this.logger.LogTrace($"{nameof(WalkAwayLockFeature)}.{nameof(RefreshSensorSubscription)}() Error refreshing sensor subscription: {e}");
            }
        }

        /// <summary>
        /// Runs for the service lifetime. Registration, initial subscription and the initial state
        /// report happen in that order, and the finally block tears everything down even when the
        /// wait ends by cancellation.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            this.logger.LogTrace("WalkAwayLockFeature.ExecuteAsync() started.");
            // Stored before any handler is registered, so the async void handlers can pass it to
            // stateLock.WaitAsync and to the actor.
            this.serviceShutdownToken = stoppingToken;
            try
            {
                // Always listen to persistent event sources.
                await RegisterPersistentEventSources();

                // Persistent handlers were registered just above and may already be running, so
                // the initial subscription decision is taken under the same lock.
                await this.stateLock.WaitAsync(stoppingToken);
                try
                {
                    // Refresh subscription before attempting changes...use fetched options to avoid extra calls
                    await RefreshSensorSubscription(this.options.GetConfig(), stoppingToken);
                }
                finally
                {
                    this.stateLock.Release();
                }

                // Listen for options changes
                using (CallbackContainer callbacks = new CallbackContainer(this.loggerFactory))
                using (Intel.Cst.Core.Bus.ISubscription<Options> subscription = this.options.GetChangeListener())
                {
                    this.logger.LogTrace("WalkAwayLockFeature.ExecuteAsync() listening for events.");

                    // Each options change is routed to HandleOptionsChange, which performs a full
                    // RefreshWalkAwayLockFeature.
                    callbacks.AddCallback(subscription.Reader, this.HandleOptionsChange);

                    // Report initial state
                    this.logger.LogTrace("WalkAwayLockFeature.ExecuteAsync() initialization complete.");
                    // Publishes the state once after setup, so observers do not wait for the first
                    // change.
                    await this.ReportFeatureStateChanged();
                    this.logger.LogTrace("WalkAwayLockFeature.ExecuteAsync() Sent initial WalkAwayLock state.");
                    // Keeps the change listener and callback container alive for the life of the
                    // service. Once this await ends, the using blocks dispose them and the finally
                    // block runs.
                    await stoppingToken;
                }
            }
            finally
            {
                // Sensor sources go first. Their removal also resets the presence state, and then
                // the always-on sources are removed. No stateLock is taken here.
                await UnregisterEventSources();
                await UnregisterPersistentEventSources();
                this.logger.LogTrace("WalkAwayLockFeature.ExecuteAsync() stopped.");
            }
        }

        /// <summary>
        /// async void, so every exception must be caught inside; an escaped one could not be
        /// observed by the caller. The state only changes when the standby flag actually flips.
        /// </summary>
        private async void HandleConnectedStandby(object caller, ConnectedStandbyEvent connectedStandbyEvent)
        {
            try
            {
                logger.LogTrace($"{nameof(WalkAwayLockFeature)}.{nameof(this.HandleConnectedStandby)}" +
                    $"({connectedStandbyEvent.enteredConnectedStandby}) started.");

                await this.stateLock.WaitAsync(this.serviceShutdownToken);
                try
                {
                    if (this.inConnectedStandby != connectedStandbyEvent.enteredConnectedStandby)
                    {
                        this.logger.LogTrace($"{nameof(WalkAwayLockFeature)}.{nameof(this.HandleConnectedStandby)}" +
                            $"({connectedStandbyEvent.enteredConnectedStandby}) Updating CS status...");
                        this.inConnectedStandby = connectedStandbyEvent.enteredConnectedStandby;

                        // We should refresh and stop to ensure we're in the correct state
                        if (!this.inConnectedStandby)
                        {
                            // On leaving standby, the flag is already false, so
                            // RefreshWalkAwayLock can start or stop as the other conditions
                            // dictate.
                            await RefreshWalkAwayLock(this.serviceShutdownToken);
                        }
                        else
                        {
                            // On entering standby the lock sequence is stopped unconditionally,
                            // without consulting the cooldown.
                            await this.actor.StopWalkAwayLock(true, this.serviceShutdownToken);
                        }

                        // Refresh subscription after attempting changes...use fetched options to avoid extra calls
                        await RefreshSensorSubscription(this.options.GetConfig(), this.serviceShutdownToken);
                    }
                }
                finally
                {
                    stateLock.Release();
                }
            }
            catch (Exception e)
            {
                logger.LogError($"{nameof(WalkAwayLockFeature)}.{nameof(this.HandleConnectedStandby)}() Error handling CS event: {e}");
            }
        }

        /// <summary>
        /// A negative correlation makes both OkToStartWalkAwayLock and OkToDimPerPolicy false, so
        /// the refresh stops the lock unless a cooldown is running. In that case the refresh is
        /// deferred.
        /// </summary>
        private async void HandleCorrelationChange(object caller, SensorCorrelationEvent correlationEvent)
        {
            try
            {
                logger.LogTrace($"{nameof(WalkAwayLockFeature)}.{nameof(this.HandleCorrelationChange)}" +
                    $"({correlationEvent.CorrelationIsPositive}) started.");

                await this.stateLock.WaitAsync(this.serviceShutdownToken);
                try
                {
                    if (this.correlationStatus != correlationEvent.CorrelationIsPositive)
                    {
                        this.correlationStatus = correlationEvent.CorrelationIsPositive;
                        await RefreshWalkAwayLock(serviceShutdownToken);
                    }
                }
                finally
                {
                    stateLock.Release();
                }
            }
            catch (Exception e)
            {
                logger.LogError($"{nameof(WalkAwayLockFeature)}.{nameof(this.HandleCorrelationChange)}() Error " +
                    $"handling correlation event: {e}");
            }
        }

        /// <summary>
        /// No stateLock and no refresh: the value only matters when the actor asks for it through
        /// SessionActiveProvider.
        /// </summary>
        private void HandleSessionActive(object sender, SessionActiveEvent sessionActiveEvent)
        {
            try
            {
                logger.LogTrace($"{nameof(WalkAwayLockFeature)}.{nameof(this.HandleSessionActive)}" +
                    $"({sessionActiveEvent.SessionActive}) started.");

                this.SessionActive = sessionActiveEvent.SessionActive;
            }
            catch (Exception e)
            {
                logger.LogError($"{nameof(WalkAwayLockFeature)}.{nameof(this.HandleSessionActive)}() Error " +
                    $"handling session active event: {e}");
            }
        }

        /// <summary>
        /// Any options change, including one that leaves WALEnabled unchanged, goes through the
        /// full refresh.
        /// </summary>
        private async Task HandleOptionsChange(Options newOptions, CancellationToken stoppingToken)
        {
            this.logger.LogTrace($"{nameof(WalkAwayLockFeature)}.{nameof(this.HandleOptionsChange)}() Got options change!" +
                $" Should I still be enabled? {newOptions.WALEnabled}");
            await this.RefreshWalkAwayLockFeature(newOptions, stoppingToken);
        }

        /// <summary>
        /// The heaviest refresh. It stops the lock, cancels any cooldown and clears the
        /// deferred-refresh flag, recomputes dimming, restarts if allowed, and finally re-decides
        /// sensor subscription. Used for option changes and HUP changes.
        /// </summary>
        private async Task RefreshWalkAwayLockFeature(Options newOptions, CancellationToken stoppingToken)
        {
            try
            {
                await this.stateLock.WaitAsync(stoppingToken);
                try
                {
                    try
                    {
                        // A failed stop is only traced, so the cooldown reset and the restart
                        // below still happen.
                        await this.actor.StopWalkAwayLock(true, stoppingToken);
                    }
                    catch (Exception e)
                    {
                       this.logger?.LogTrace($"{nameof(WalkAwayLockFeature)}.{nameof(this.RefreshWalkAwayLockFeature)}() Background task threw exception: {e}");
                    }

                    // Marks the cooldown inactive so OkToStartWalkAwayLock can pass. A
                    // CooldownTimer still waiting sees its linked token fire, throws out of the
                    // delay, and skips its post-cooldown refresh.
                    this.cooldownToken.Cancel();
                    this.postCooldownRefreshRequired = false;

                    // OkToDim also reports the current policy presence to the aggregator as a side
                    // effect. It reads options from the provider, not from newOptions.
                    this.actor.OkToDim = await OkToDim();
                    if (OkToStartWalkAwayLock())
                    {
                        try
                        {
                            // Started with the provider's current config. Only the subscription
                            // refresh below uses newOptions.
                            await this.actor.StartWalkAwayLock(this.options.GetConfig(), stoppingToken);
                        }
                        catch (Exception e)
                        {
                            this.logger?.LogError($"{nameof(WalkAwayLockFeature)}.{nameof(this.RefreshWalkAwayLockFeature)}() Unable to start WAL task due to exception: {e}");
                        }
                    }

                    // Runs last, so turning WALEnabled off ends with the sensors unsubscribed and
                    // presence reset.
                    await RefreshSensorSubscription(newOptions, stoppingToken);
                }
                finally
                {
                    this.stateLock.Release();
                }
            }
            catch (Exception e)
            {
                this.logger?.LogError($"{nameof(WalkAwayLockFeature)}.{nameof(this.RefreshWalkAwayLockFeature)}() Error refreshing WalkAwayLockFeature: {e}");
            }
        }

        /// <summary>
        /// Entry point for every presence reading. Duplicate readings are dropped, the new level is
        /// recorded, and then the handler either defers during a cooldown or acts via
        /// ActOnPresence.
        /// </summary>
        private async void HandlePresence(object sender, HumanPresenceEvent evt)
        {
            try
            {
                this.logger.LogTrace("{ClassName}.{MethodName}({Event}) started",
                    nameof(WalkAwayLockFeature), nameof(HandlePresence), evt);

                await this.stateLock.WaitAsync(this.serviceShutdownToken);
                try
                {
                    var presenceLevel = evt.CombinedPresence;
                    var primaryFaceRegistered = evt.PrimaryFaceRecognized;

                    // A reading counts as new when either the combined level or the primary-face
                    // flag differs. The return inside try still releases stateLock in the finally
                    // block.
                    if (this.lastPresenceLevel == presenceLevel &&
                        this.isPrimaryFaceRegistered == primaryFaceRegistered)
                    {
                        return;
                    }
                    this.lastPresenceLevel = presenceLevel;
                    this.isPrimaryFaceRegistered = primaryFaceRegistered;
                    // Any level other than Invalid marks the feature capable. Invalid marks it not
                    // capable.
                    this.currentState.FeatureCapable = presenceLevel != HumanPresenceEvent.PresenceLevel.Invalid;

                    // An uncancelled cooldownToken means a cooldown is running.
                    if (!this.cooldownToken.IsCancellationRequested)
                    {
                        this.logger.LogTrace("{ClassName}.{MethodName}() Cooldown active, only updating presence level to {CurrentPresenceLevel})",
                            nameof(WalkAwayLockFeature), nameof(HandlePresence), presenceLevel);
                        // During a cooldown no start or stop is issued. The aggregator still gets
                        // the new policy level, and the full refresh is queued for when the
                        // cooldown ends.
                        this.postCooldownRefreshRequired = true;
                        await ReportPolicyPresence(GetPolicyPresence(this.options.GetConfig()).Item1);
                        return;
                    }

                    this.logger.LogTrace("{ClassName}.{MethodName}() Handling presence based on presence level: {CurrentPresenceLevel})",
                        nameof(WalkAwayLockFeature), nameof(HandlePresence), presenceLevel);
                    await ActOnPresence(presenceLevel,
                        primaryFaceRegistered, this.serviceShutdownToken);
                }
                finally
                {
                    this.stateLock.Release();
                }
            }
            catch (Exception e)
            {
                this.logger.LogError(e, "{ClassName}.{MethodName}({Event}) Error handling human presence: {Exception}",
                    nameof(WalkAwayLockFeature), nameof(HandlePresence), evt, e);
            }
        }

        /// <summary>
        /// Caller holds stateLock and has already stored currentPresence in lastPresenceLevel,
        /// which the OkTo… predicates read.
        /// </summary>
        private async Task ActOnPresence(HumanPresenceEvent.PresenceLevel currentPresence,
            bool primaryFaceRegistered, CancellationToken stoppingToken)
        {
            this.logger.LogTrace("{ClassName}.{MethodName}({CurrentPresence}, {RegistrationStatus}) started",
                nameof(WalkAwayLockFeature), nameof(ActOnPresence),
                currentPresence, primaryFaceRegistered ? "Registered" : "Not Registered");

            switch (currentPresence)
            {
                // A start needs every OkToStartWalkAwayLock condition. When it fails, nothing is
                // sent to the aggregator for this reading, since the report at the end skips
                // NotPresent.
                case HumanPresenceEvent.PresenceLevel.NotPresent:
                    if (OkToStartWalkAwayLock())
                    {
                        // Computed before starting so the actor knows whether dimming is
                        // permitted. This call is also what reports policy presence for the
                        // NotPresent case.
                        this.actor.OkToDim = await OkToDim();
                        await this.actor.StartWalkAwayLock(options.GetConfig(), stoppingToken);
                    }
                    break;
                case HumanPresenceEvent.PresenceLevel.Disengaged:
                    // When face ID is usable, a disengaged reading only stops the sequence if the
                    // primary face was recognized. Note that this case passes false as the first
                    // argument, unlike the others.
                    if ((!this.isFaceIdCapable || !this.faceIdConfiguration.FaceIdEnabled) ||
                         primaryFaceRegistered)
                    {
                        await this.actor.StopWalkAwayLock(false, stoppingToken);
                    }
                    break;
                case HumanPresenceEvent.PresenceLevel.Present:
                    // Example: isFaceIdCapable = true, FaceIdEnabled = true, primaryFaceRegistered
                    // = false leaves the sequence running, so a present but unrecognized face does
                    // not cancel it. With FaceIdEnabled = false the stop happens.
                    if ((!this.isFaceIdCapable || !this.faceIdConfiguration.FaceIdEnabled) ||
                         primaryFaceRegistered)
                    {
                        await this.actor.StopWalkAwayLock(true, stoppingToken);
                    }
                    break;
                // Invalid or any unlisted level stops the sequence outright.
                case HumanPresenceEvent.PresenceLevel.Invalid:
                default:
                    await this.actor.StopWalkAwayLock(true, stoppingToken);
                    break;
            }

            // NotPresent was already reported through OkToDim inside its case, when it reported at
            // all.
            if (currentPresence != HumanPresenceEvent.PresenceLevel.NotPresent)
            {
                await ReportPolicyPresence(GetPolicyPresence(this.options.GetConfig()).Item1);
            }

            this.logger.LogTrace("{ClassName}.{MethodName}({CurrentPresence}, {RegistrationStatus}) ended",
                nameof(WalkAwayLockFeature), nameof(ActOnPresence),
                currentPresence, primaryFaceRegistered ? "Registered" : "Not Registered");
        }

        /// <summary>
        /// Started fire-and-forget from HandleLockAfterDimCancel. It waits cooldownDelay
        /// milliseconds under cooldownSleepLock, marks the cooldown over, then runs any deferred
        /// refresh under stateLock. Cancellation skips the refresh.
        /// </summary>
        private async Task CooldownTimer(int cooldownDelay, CancellationToken stoppingToken)
        {
            this.logger.LogTrace($"{nameof(WalkAwayLockFeature)}.{nameof(this.CooldownTimer)}" +
                $"({cooldownDelay}) started.");

            // Cancelled before waiting on cooldownSleepLock, so a previous run still inside its
            // delay can be woken and release the lock.
            this.cooldownToken.Cancel();

            // A default token means the wait for the lock cannot be abandoned on shutdown.
            // Shutdown instead ends the delay through the linked token below.
            await this.cooldownSleepLock.WaitAsync(default(CancellationToken));
            try
            {
                // The current source is cancelled again under the lock before it is disposed. A
                // fresh, uncancelled source is then installed, and from that point HandlePresence,
                // OkToDim and OkToStartWalkAwayLock treat the cooldown as active.
                this.cooldownToken.Cancel();
                this.cooldownToken.Dispose();
                this.cooldownToken = new CancellationTokenSource();

                // The delay ends early if either a newer cooldown or RefreshWalkAwayLockFeature
                // cancels cooldownToken, or the service stops.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(this.cooldownToken.Token, stoppingToken);
                // With the default WaitInterval of 5000 this waits five seconds on the injected
                // clock.
                await this.cooldownTimer.Delay(cooldownDelay, cts.Token);

                // This must happen before the refresh below. RefreshWalkAwayLock needs the
                // cooldown to read as inactive; otherwise it would defer itself again and set
                // postCooldownRefreshRequired indefinitely.
                this.cooldownToken.Cancel(); // To prevent races - triggered tokens are disposed by the CancellationToken subsystem
            }
            catch (OperationCanceledException)
            {
                this.logger.LogTrace($"{nameof(WalkAwayLockFeature)}.{nameof(this.CooldownTimer)}" +
                $"({cooldownDelay}) cancelled.");
                // Rethrown into the discarded task, so the post-cooldown refresh below never runs
                // for a cancelled cooldown.
                throw;
            }
            finally
            {
                this.cooldownSleepLock.Release();
            }

            // Taken only after cooldownSleepLock is released, so this method never holds both
            // locks at once.
            await this.stateLock.WaitAsync(stoppingToken);
            try
            {
                // Only refreshes if some handler deferred work during the cooldown. Otherwise the
                // actor is left as it is.
                if (this.postCooldownRefreshRequired)
                {
                    this.logger.LogTrace($"{nameof(WalkAwayLockFeature)}.{nameof(this.CooldownTimer)}" +
                        $"({cooldownDelay}) refreshing WAL.");
                    // Cleared before refreshing because RefreshWalkAwayLock may set it again if a
                    // new cooldown has started meanwhile.
                    this.postCooldownRefreshRequired = false;

                    await RefreshWalkAwayLock(stoppingToken);
                }
            }
            finally
            {
                this.stateLock.Release();
            }

            this.logger.LogTrace($"{nameof(WalkAwayLockFeature)}.{nameof(this.CooldownTimer)}" +
                $"({cooldownDelay}) ended.");
        }

        /// <summary>
        /// The call flag only affects dimming when EnableAudioMode is set. In that case
        /// OkToDimPerPolicy refuses while userInCall is true, and the refresh acts only when the
        /// flag actually changes.
        /// </summary>
        private async void HandleCall(object sender, CallEvent evt)
        {
            try
            {
                this.logger.LogTrace($"{nameof(WalkAwayLockFeature)}.{nameof(this.HandleCall)}" +
                    $"({evt}) started.");

                await this.stateLock.WaitAsync(this.serviceShutdownToken);
                try
                {
                    if (this.userInCall != evt.UserInCall)
                    {
                        this.userInCall = evt.UserInCall;
                        await RefreshWalkAwayLock(this.serviceShutdownToken);
                    }
                }
                finally
                {
                    stateLock.Release();
                }
            }
            catch (Exception e)
            {
                this.logger.LogError($"{nameof(WalkAwayLockFeature)}.{nameof(this.HandleCall)}" +
                    $"({evt}) Error handling call event: {e}");
            }
        }

        /// <summary>
        /// An external monitor blocks absence and dimming only when EnableLockWithExternalMonitor
        /// is false, as IsExternalMonitor computes.
        /// </summary>
        private async void HandleExternalMonitor(object sender, ExternalMonitorEvent evt)
        {
            try
            {
                this.logger.LogTrace($"{nameof(WalkAwayLockFeature)}.{nameof(this.HandleExternalMonitor)}" +
                    $"({evt}) started.");

                await this.stateLock.WaitAsync(this.serviceShutdownToken);
                try
                {
                    if (this.externalMonitorConnected != evt.hasExternalMonitor)
                    {
                        this.externalMonitorConnected = evt.hasExternalMonitor;
                        await RefreshWalkAwayLock(this.serviceShutdownToken);
                    }
                }
                finally
                {
                    stateLock.Release();
                }
            }
            catch (Exception e)
            {
                this.logger.LogError($"{nameof(WalkAwayLockFeature)}.{nameof(this.HandleExternalMonitor)}" +
                    $"({evt}) Error handling external monitor event: {e}");
            }
        }

        /// <summary>
        /// A display requirement blocks dimming only when the PowerRequest option is true. Repeated
        /// events with the same value are ignored.
        /// </summary>
        private async void HandleDisplayRequired(object sender, DisplayRequiredEvent evt)
        {
            try
            {
                this.logger.LogTrace($"{nameof(WalkAwayLockFeature)}.{nameof(this.HandleDisplayRequired)}" +
                    $"({evt}) started.");

                await this.stateLock.WaitAsync(this.serviceShutdownToken);
                try
                {
                    if (this.displayRequired != evt.required)
                    {
                        this.displayRequired = evt.required;
                        await RefreshWalkAwayLock(this.serviceShutdownToken);
                    }
                }
                finally
                {
                    stateLock.Release();
                }
            }
            catch (Exception e)
            {
                this.logger.LogError($"{nameof(WalkAwayLockFeature)}.{nameof(this.HandleDisplayRequired)}" +
                    $"({evt}) Error handling display required: {e}");
            }
        }

        /// <summary>
        /// The log line sits inside the lock, so it records the order in which changes were
        /// applied.
        /// </summary>
        private async void HandleCstEnableDisable(object sender, EnableDisableChangeEvent changeEvent)
        {
            try
            {
                await this.stateLock.WaitAsync(this.serviceShutdownToken);
                try
                {
                    this.logger.LogTrace($"{nameof(WalkAwayLockFeature)}.{nameof(this.HandleCstEnableDisable)}" +
                        $"({changeEvent.CstEnabled}) Started...");

                    if (this.cstEnabled != changeEvent.CstEnabled)
                    {
                        this.cstEnabled = changeEvent.CstEnabled;
                        // Refresh subscription before attempting changes...use fetched options to avoid extra calls
                        await RefreshSensorSubscription(this.options.GetConfig(), this.serviceShutdownToken);
                        await RefreshWalkAwayLock(this.serviceShutdownToken);
                    }
                }
                finally
                {
                    this.stateLock.Release();
                }
            }
            catch (Exception e)
            {
                this.logger.LogError($"{nameof(WalkAwayLockFeature)}.{nameof(this.HandleCstEnableDisable)}" +
                    $"({changeEvent}) Error updating enable/disable status! {e}");
            }
        }

        /// <summary>
        /// Handles a one-shot capability report. The first event carrying a capability records
        /// presenceCapable and unregisters this handler. A null event or a null capability is
        /// ignored and the handler stays registered.
        /// </summary>
        private async void HandleSensorCapabilities(object sender, HardwareCapabilityAvailableEvent<SensorCapabilities> evt)
        {
            try
            {
                {
                    await this.stateLock.WaitAsync(this.serviceShutdownToken);
                    try
                    {
                        if (evt?.Capability != null)
                        {
                            this.presenceCapable = evt.Capability.PresenceCapable;
                            // Unregistering from inside the handler means later capability events
                            // are not processed. The recorded value is only used when ResetState
                            // next recomputes FeatureCapable.
                            await this.sensorCapabilityEventSource.UnregisterEventHandler(HandleSensorCapabilities);
                            this.logger?.LogTrace($"{nameof(WalkAwayLockFeature)}.{nameof(this.HandleSensorCapabilities)}()" +
                                $" System {(evt.Capability.PresenceCapable ? "is" : "is not")} presence capable");
                        }
                    }
                    finally
                    {
                        this.stateLock.Release();
                    }
                }
            }
            catch (Exception e)
            {
                this.logger.LogError(e, "{ClassName}.{MethodName}() Error handling sensor capabilities: {Exception}",
                    nameof(WalkAwayLockFeature), nameof(HandleSensorCapabilities), e);
            }
        }

        /// <summary>
        /// Face ID counts as usable only when it is both supported and enrolled. No refresh runs
        /// here, so the new value first takes effect on the next presence event or refresh.
        /// </summary>
        private async void HandleFaceIdCapabilities(object sender, FaceIdCapabilityChangedEvent evt)
        {
            try
            {
                await this.stateLock.WaitAsync(this.serviceShutdownToken);
                try
                {
                    {
                        this.logger?.LogTrace($"{nameof(WalkAwayLockFeature)}.{nameof(this.HandleFaceIdCapabilities)}({evt})" +
                            $" Started...");
                        if (evt != null)
                        {
                            // Example: supported = true and enrolled = false gives false, so
                            // ActOnPresence stops on Present or Disengaged without checking the
                            // primary face.
                            var faceIdCapable = evt.faceIdCapability.FaceIdSupported &&
                                evt.faceIdCapability.FaceIdEnrolled;
                            if (this.isFaceIdCapable != faceIdCapable)
                            {
                                this.isFaceIdCapable = faceIdCapable;
                                this.logger?.LogTrace($"{nameof(WalkAwayLockFeature)}.{nameof(this.HandleFaceIdCapabilities)}()" +
                                    $" FaceId {(this.isFaceIdCapable ? "is" : "is not")} capable.");
                            }
                        }
                    }
                }
                finally
                {
                    this.stateLock.Release();
                }
            }
            catch (Exception e)
            {
                this.logger.LogError(e, "{ClassName}.{MethodName}() Error handling Face ID capabilities: {Exception}",
                    nameof(WalkAwayLockFeature), nameof(HandleFaceIdCapabilities), e);
            }
        }

        /// <summary>
        /// Writes isHupEnabled before taking any lock. Every non-null event then triggers the full
        /// RefreshWalkAwayLockFeature, even when the value did not change, so sensor subscriptions
        /// follow the HUP flag.
        /// </summary>
        private async void HandleOsSensingActiveChanged(object sender, OsSensingActiveEvent evt)
        {
            {
                if (evt != null)
                {
                    this.isHupEnabled = evt.isHupEnabled;
                    this.logger?.LogTrace($"{nameof(WalkAwayLockFeature)}.{nameof(this.HandleOsSensingActiveChanged)}()" +
                        $" Hup {(this.isHupEnabled ? "is" : "is not")} enabled.");
                    await RefreshWalkAwayLockFeature(this.options.GetConfig(), this.serviceShutdownToken);
                }
            }
        }

        /// <summary>
        /// Pushes the level from GetPolicyPresence to the aggregator. A null level means the
        /// walk-away lock is disabled or HUP is enabled. Failures are logged and swallowed so they
        /// do not abort the caller.
        /// </summary>
        private async Task ReportPolicyPresence(HumanPresenceEvent.PresenceLevel? policyLevel)
        {
            try
            {
                // This class's Type is passed along with the level, identifying which feature the
                // report comes from.
                await this.policyAggregator.HandlePolicyPresenceChange(this.GetType(), policyLevel, this.serviceShutdownToken);
            }
            catch (Exception e)
            {
                logger.LogError($"{nameof(WalkAwayLockFeature)}.{nameof(this.ReportPolicyPresence)}() unable to report" +
                    $" policy presence due to exception {e}");
            }
        }

        private bool IsHumanAbsent()
        {
            return this.lastPresenceLevel == HumanPresenceEvent.PresenceLevel.NotPresent;
        }

        /// <summary>
        /// True only when a monitor is attached and locking with an external monitor is disabled.
        /// Example: connected with EnableLockWithExternalMonitor = false gives true, which blocks
        /// both absence and dimming.
        /// </summary>
        private bool IsExternalMonitor(Options currentOptions)
        {
            return externalMonitorConnected && !currentOptions.EnableLockWithExternalMonitor;
        }

        /// <summary>
        /// Absence only counts when no external monitor rule blocks it. For example, NotPresent
        /// with a blocking external monitor gives false.
        /// </summary>
        private bool IsAbsent(Options currentOptions)
        {
            return IsHumanAbsent() && !IsExternalMonitor(currentOptions);
        }

        // OK to start (not stop) the WalkAwayLock
        private bool OkToStartWalkAwayLock()
        {
            // Every condition must hold, including an inactive cooldown and a stored NotPresent
            // level. Example: all options on but correlationStatus = false returns false.
            var currentOptions = this.options.GetConfig();
            return (currentOptions.WALEnabled) &&
                !this.inConnectedStandby &&
                this.correlationStatus &&
                this.cstEnabled &&
                this.cooldownToken.IsCancellationRequested &&
                IsAbsent(currentOptions) &&
                !this.isHupEnabled;
        }

        /// <summary>
        /// Each optional block applies only when its option enables it. For example,
        /// displayRequired = true with PowerRequest = false does not block, and userInCall = true
        /// with EnableAudioMode = false does not block either.
        /// </summary>
        private bool OkToDimPerPolicy(Options currentOptions)
        {
            return this.cstEnabled &&
                this.correlationStatus &&
                !IsExternalMonitor(currentOptions) &&
                (!this.displayRequired || !currentOptions.PowerRequest) &&
                (!this.userInCall || !currentOptions.EnableAudioMode) &&
                !this.isHupEnabled;
        }

        /// <summary>
        /// Returns a tuple of the level to report and the OkToDimPerPolicy result. OkToDim uses the
        /// second item, and the other callers use only the first.
        /// </summary>
        private Tuple<HumanPresenceEvent.PresenceLevel?, bool> GetPolicyPresence(Options currentOptions)
        {
            var okToDim = OkToDimPerPolicy(currentOptions);
            var isHumanAbsent = IsHumanAbsent();
            HumanPresenceEvent.PresenceLevel? policyPresenceLevel = null;
            // With the walk-away lock disabled or HUP enabled the level stays null, while the
            // dimming result is still returned.
            if (currentOptions.WALEnabled && !this.isHupEnabled)
            {
                // Example: face ID usable, actor active, primary face not recognized and
                // lastPresenceLevel = Present gives NotPresent as the policy level. If the primary
                // face is recognized, Present is reported instead.
                if (okToDim &&
                    !isHumanAbsent &&
                    (this.isFaceIdCapable && this.actor.FeatureActive && !this.isPrimaryFaceRegistered &&
                      (this.lastPresenceLevel == HumanPresenceEvent.PresenceLevel.Present ||
                       this.lastPresenceLevel == HumanPresenceEvent.PresenceLevel.SecondaryPresent)))
                {
                    policyPresenceLevel = HumanPresenceEvent.PresenceLevel.NotPresent;
                }
                else if (okToDim && this.lastPresenceLevel == HumanPresenceEvent.PresenceLevel.Disengaged)
                {
                    // Disengaged is passed through only when dimming is allowed. Otherwise it
                    // falls to the last branch and is reported as Present.
                    policyPresenceLevel = HumanPresenceEvent.PresenceLevel.Disengaged;
                }
                else
                {
                    // Everything not caught above maps to Present except Invalid. For example,
                    // lastPresenceLevel = NotPresent ends up here and is reported as Present.
                    policyPresenceLevel = this.lastPresenceLevel == HumanPresenceEvent.PresenceLevel.Invalid ?
                        HumanPresenceEvent.PresenceLevel.Invalid : HumanPresenceEvent.PresenceLevel.Present;
                }
            }
            return new Tuple<HumanPresenceEvent.PresenceLevel?, bool>(policyPresenceLevel, okToDim);
        }

        /// <summary>
        /// Reports policy presence on every call. It returns true only when the walk-away lock is
        /// enabled, no cooldown is running, the stored level is NotPresent and the policy checks
        /// allow dimming.
        /// </summary>
        private async ValueTask<bool> OkToDim()
        {
            Options currentOptions = this.options.GetConfig();
            bool userNotPresent = this.lastPresenceLevel == HumanPresenceEvent.PresenceLevel.NotPresent;
            var policyLevel = GetPolicyPresence(currentOptions);
            // The aggregator is updated from every caller of OkToDim, including
            // RefreshWalkAwayLock and ActOnPresence.
            await ReportPolicyPresence(policyLevel.Item1);
            return currentOptions.WALEnabled &&
                this.cooldownToken.IsCancellationRequested &&
                userNotPresent &&
                policyLevel.Item2;
        }

        /// <summary>
        /// The actor will signal this when the user has engaged during the lock after dim timer. Unless the last
        /// presence level is invalid or disengaged, this starts the cooldown timer.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void HandleLockAfterDimCancel(object sender, EventArgs args)
        {
            // Runs without stateLock, reading lastPresenceLevel directly.
            switch (lastPresenceLevel)
            {
                case HumanPresenceEvent.PresenceLevel.Invalid:
                case HumanPresenceEvent.PresenceLevel.Disengaged:
                    break;
                default:
                    // Fire-and-forget with the configured WaitInterval in milliseconds. A
                    // cancelled cooldown ends in the discarded task.
                    _ = CooldownTimer(options.GetConfig().WaitInterval, this.serviceShutdownToken);
                    break;
            }
        }

        /// <summary>
        /// Lighter refresh used after a single condition changes. Caller holds stateLock. Depending
        /// on the conditions it starts the sequence, stops it, or defers until the current cooldown
        /// ends.
        /// </summary>
        private async Task RefreshWalkAwayLock(CancellationToken stoppingToken)
        {
            bool okToDim, startWal;
            okToDim = await OkToDim();
            // While the screen is dimmed the decision follows OkToDim; otherwise it follows
            // OkToStartWalkAwayLock. Example: screen dimmed, user joins a call with
            // EnableAudioMode on, okToDim becomes false, so no start.
            startWal = this.actor.ScreenDimmed ? okToDim : OkToStartWalkAwayLock();
            // Inform actor if we are no longer in dim timer due to power action or due to lock after dim timer and
            // we are no longer absent.
            this.actor.OkToDim = okToDim;

            if (startWal)
            {
                await this.actor.StartWalkAwayLock(this.options.GetConfig(), stoppingToken);
            } 
            else if (this.cooldownToken.IsCancellationRequested)
            {
                await this.actor.StopWalkAwayLock(true, stoppingToken);
            }
            else
            {
                this.logger.LogTrace("WalkAwayLockFeature.RefreshWalkAwayLock() Deferring refresh to after cooldown.");
                // During a cooldown nothing is stopped. CooldownTimer repeats this refresh after
                // its delay.
                this.postCooldownRefreshRequired = true;
            }
        }

        /// <summary>
        /// Settings for this feature. Interval values are in milliseconds. Every member method
        /// copies, converts or compares all eleven properties together.
        /// </summary>
        public class Options : IFeatureConfig
        {
            public const string WalkAwayLockFeature = nameof(WalkAwayLockFeature);

            public bool WALEnabled { get; set; } = true;
            public int PreDimInterval { get; set; } = DEFAULT_PRE_DIM_INTERVAL;
            public int DimmingInterval { get; set; } = DEFAULT_DIMMING_INTERVAL;
            public int LockAfterDimInterval { get; set; } = DEFAULT_LOCK_AFTER_DIM_INTERVAL;

            public int NotPresentDimTarget { get; set; } = DEFAULT_NOT_PRESENT_DIM_TARGET;
            /// <summary>
            /// Length of the cooldown that HandleLockAfterDimCancel starts, in milliseconds.
            /// </summary>
            public int WaitInterval { get; set; } = DEFAULT_WAIT_INTERVAL;
            public bool DimScreen { get; set; } = true;
            public bool EnableLockWithExternalMonitor { get; set; } = true;
            public bool DisplayOffAfterLock { get; set; } = true;
            public bool PowerRequest { get; set; } = true;
            public bool EnableAudioMode { get; set; } = true;

            /// <summary>
            /// Copies all eleven properties into a LockFeatures object, with no conversion or
            /// validation.
            /// </summary>
            public FeatureSetting AsClientFeatureSetting()
            {
                LockFeatures features = new LockFeatures()
                {
                    WALEnabled = this.WALEnabled,
                    PreDimInterval = this.PreDimInterval,
                    DimmingInterval = this.DimmingInterval,
                    NotPresentDimTarget = this.NotPresentDimTarget,
                    LockAfterDimInterval = this.LockAfterDimInterval,
                    WaitInterval = this.WaitInterval,
                    DimScreen = this.DimScreen,
                    EnableLockWithExternalMonitor = this.EnableLockWithExternalMonitor,
                    PowerRequest = this.PowerRequest,
                    DisplayOffAfterLock = this.DisplayOffAfterLock,
                    EnableAudioMode = this.EnableAudioMode
                };

                return features;
            }

            /// <summary>
            /// Returns a clone with one property changed, leaving this instance untouched. Null is
            /// returned for a null value, an unhandled property or a failed conversion. Example:
            /// WaitInterval with "abc" makes Convert.ToInt32 throw, giving null. No range check
            /// happens here.
            /// </summary>
            public IFeatureConfig UpdateOptionFromFeatureProperty(FeatureProperty featureProperty, object propertyValue)
            {
                var newOptions = (Options)Clone();
                try
                {
                    // Throwing into the catch below turns a null value into a null result.
                    if (propertyValue == null) throw new NotImplementedException();
                    switch (featureProperty)
                    {
                        case FeatureProperty.PreDimInterval:
                            newOptions.PreDimInterval = Convert.ToInt32(propertyValue);
                            break;
                        case FeatureProperty.DimmingInterval:
                            newOptions.DimmingInterval = Convert.ToInt32(propertyValue);
                            break;
                        case FeatureProperty.NotPresentDimTarget:
                            newOptions.NotPresentDimTarget = Convert.ToInt32(propertyValue);
                            break;
                        case FeatureProperty.LockAfterDimInterval:
                            newOptions.LockAfterDimInterval = Convert.ToInt32(propertyValue);
                            break;
                        case FeatureProperty.WaitInterval:
                            newOptions.WaitInterval = Convert.ToInt32(propertyValue);
                            break;
                        case FeatureProperty.DimScreen:
                            newOptions.DimScreen = Convert.ToBoolean(propertyValue);
                            break;
                        case FeatureProperty.EnableLockWithExternalMonitor:
                            newOptions.EnableLockWithExternalMonitor = Convert.ToBoolean(propertyValue);
                            break;
                        case FeatureProperty.DisplayOffAfterLock:
                            newOptions.DisplayOffAfterLock = Convert.ToBoolean(propertyValue);
                            break;
                        case FeatureProperty.WALEnabled:
                            newOptions.WALEnabled = Convert.ToBoolean(propertyValue);
                            break;
                        case FeatureProperty.PowerRequest:
                            newOptions.PowerRequest = Convert.ToBoolean(propertyValue);
                            break;
                        case FeatureProperty.EnableAudioMode:
                            newOptions.EnableAudioMode = Convert.ToBoolean(propertyValue);
                            break;
                        default:
                            // Any property not listed falls through to a null return.
                            throw new NotImplementedException();
                    }
                }
                catch (Exception)
                {
                    return null;
                }
                return newOptions;
            }

            /// <summary>
            /// Copies all eleven value-type properties, so changes to the copy do not affect this
            /// instance.
            /// </summary>
            public object Clone()
            {
                var options = new Options()
                {
                    WALEnabled = this.WALEnabled,
                    PreDimInterval = this.PreDimInterval,
                    DimmingInterval = this.DimmingInterval,
                    NotPresentDimTarget = this.NotPresentDimTarget,
                    LockAfterDimInterval = this.LockAfterDimInterval,
                    WaitInterval = this.WaitInterval,
                    DimScreen = this.DimScreen,
                    EnableLockWithExternalMonitor = this.EnableLockWithExternalMonitor,
                    DisplayOffAfterLock = this.DisplayOffAfterLock,
                    PowerRequest = this.PowerRequest,
                    EnableAudioMode = this.EnableAudioMode
                };
                return (options);
            }

            /// <summary>
            /// Hands each interval to the numeric validator with the 0 to 28,800,000 range and its
            /// default, and the dim target to the percentage validator. Boolean settings are not
            /// touched.
            /// </summary>
            public void Normalize()
            {
                this.PreDimInterval = OptionsValidator.NormalizeNumericOption(
                    this.PreDimInterval, OPTION_MILLISECOND_MIN, OPTION_MILLISECOND_MAX, DEFAULT_PRE_DIM_INTERVAL);
                this.DimmingInterval = OptionsValidator.NormalizeNumericOption(
                    this.DimmingInterval, OPTION_MILLISECOND_MIN, OPTION_MILLISECOND_MAX, DEFAULT_DIMMING_INTERVAL);
                this.LockAfterDimInterval = OptionsValidator.NormalizeNumericOption(
                    this.LockAfterDimInterval, OPTION_MILLISECOND_MIN, OPTION_MILLISECOND_MAX, DEFAULT_LOCK_AFTER_DIM_INTERVAL);
                this.WaitInterval = OptionsValidator.NormalizeNumericOption(
                    this.WaitInterval, OPTION_MILLISECOND_MIN, OPTION_MILLISECOND_MAX, DEFAULT_WAIT_INTERVAL);
                this.NotPresentDimTarget = OptionsValidator.NormalizePercentageOption(
                    this.NotPresentDimTarget, DEFAULT_NOT_PRESENT_DIM_TARGET);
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
            /// Two instances are equal only when all eleven properties match. A null or non-Options
            /// argument gives false.
            /// </summary>
            public override bool Equals(object obj)
            {
                var other = obj as Options;
                return other != null &&
                    this.WALEnabled == other.WALEnabled &&
                    this.PreDimInterval == other.PreDimInterval &&
                    this.DimmingInterval == other.DimmingInterval &&
                    this.NotPresentDimTarget == other.NotPresentDimTarget &&
                    this.LockAfterDimInterval == other.LockAfterDimInterval &&
                    this.WaitInterval == other.WaitInterval &&
                    this.DimScreen == other.DimScreen &&
                    this.EnableLockWithExternalMonitor == other.EnableLockWithExternalMonitor &&
                    this.DisplayOffAfterLock == other.DisplayOffAfterLock &&
                    this.PowerRequest == other.PowerRequest &&
                    this.EnableAudioMode == other.EnableAudioMode;
            }

            /// <summary>
            /// Hashes the same eleven properties that Equals compares, so equal instances produce
            /// equal hash codes.
            /// </summary>
            public override int GetHashCode()
            {
                var hash = new HashCode();
                hash.Add(this.WALEnabled);
                hash.Add(this.PreDimInterval);
                hash.Add(this.DimmingInterval);
                hash.Add(this.NotPresentDimTarget);
                hash.Add(this.LockAfterDimInterval);
                hash.Add(this.WaitInterval);
                hash.Add(this.DimScreen);
                hash.Add(this.EnableLockWithExternalMonitor);
                hash.Add(this.DisplayOffAfterLock);
                hash.Add(this.PowerRequest);
                hash.Add(this.EnableAudioMode);
                return hash.ToHashCode();
            }
        }
    }
}
