using Intel.Cst.Core.Action;
using Intel.Cst.Core.ActionHandler;
using Intel.Cst.Core.Util;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using static Intel.Cst.Core.Feature.OnlookerDetectionFeature;

namespace Intel.Cst.Core.Feature.Components
{
    /// <inheritdoc cref="IOnlookerDetectionActor"/>
    ///
    // NOTE: where nullability is specified the issue is that the nullable checks are incompatible with parameter validation
    // which checks for null being passed. here I've added '?' to the type to tell the checks that we accept null on input, and 'assume' it is
    // guaranteed non-null on output since the property validates the input.
    //
    // Technically, having two properties would work, we can return a backing property variable,
    // but its just too verbose for something this simple
    class OnlookerDetectionActor : IOnlookerDetectionActor
    {
        // Mandatory lock
        private readonly SemaphoreSlim snoozeLock = new SemaphoreSlim(1, 1);
        
        // Mandatory lock
        private readonly SemaphoreSlim dimActionLock = new SemaphoreSlim(1, 1);

        // Mandatory lock
        private readonly SemaphoreSlim featureTaskLock = new SemaphoreSlim(1, 1);

        private readonly IClock clock;
        private readonly ILogger<OnlookerDetectionActor> logger;
        private readonly IActionHandler<RestoreBrightnessAction> restoreActionHandler;
        private readonly ICancellableActionHandler<DimAction> dimActionHandler;
        private readonly IActionHandler<SendSubscribedEventAction> sendSubscribedEventActionHandler;
        private readonly IFeatureNotificationTracker notificationTracker;

        private readonly IClockDelay onlookerWaitTimer;

        private readonly IClockTimer onlookerAbsenceTimer;

        private readonly IClockTimer onlookerSnoozeTimer;

        /// <summary>
        /// Set at most once; a second assignment throws, so the snooze-end path always reads the
        /// provider it started with. It is dereferenced with '!' when a snooze ends, so it must be
        /// set before any snooze can complete.
        /// </summary>
        private Func<OnlookerDetectionFeature.Options>? optionsProvider;
        public Func<OnlookerDetectionFeature.Options> OptionsProvider
        {
            set 
            {
                if (optionsProvider is not null)
                {
                    throw new MemberAccessException("OptionsProvider was already set!");
                }
                optionsProvider = value; 
            }
        }

        /// <summary>
        /// Cancelled means no detection task is running. Both the start path and the deferred stop
        /// path decide what to do from this flag alone.
        /// </summary>
        private CancellationTokenSource timerToken;

        /// <summary>
        /// Set to true once the wait interval has elapsed and stays true until a full stop. While
        /// true, a new start only reapplies options and never spawns a second detection task.
        /// </summary>
        private bool onlookerDetected;

        private bool snoozeActive;

        private Task featureTask = Task.CompletedTask;
        public CancellationToken ShutdownToken { private get; set; }

        /// <summary>
        /// Non-null exactly while a dim request is outstanding; it is guarded by dimActionLock. A
        /// restore is only sent when this is non-null, and sending one clears it.
        /// </summary>
        private DimAction? lastDimAction;

        /// <summary>
        /// Emits events when onlooker detection is enabled/disabled by this object
        /// </summary>
        public event EventHandler<bool>? OnOnlookerActiveChange;

        public event EventHandler<bool>? OnSnoozeActiveChange;

        /// <summary>
        /// Constructor for onlooker detection actor.
        ///
        /// This object is a singleton, and should only be instantiated through
        /// dependency injection.
        /// </summary>
        /// <param name="clock">Essential system services</param>
        /// <param name="loggerFactory">Logging services</param>
        /// <param name="restoreActionHandler">
        /// <inheritdoc cref="IOnlookerDetectionActor"/>
        /// </param>
        /// <param name="dimActionHandler">
        /// <inheritdoc cref="IOnlookerDetectionActor"/>
        /// </param>
        /// <param name="sendSubscribedEventActionHandler">
        /// <inheritdoc cref="IOnlookerDetectionActor"/>
        /// </param>
        /// <param name="clockTimerFactory">
        /// <inheritdoc cref="IOnlookerDetectionActor"/>
        /// </param>
        /// <param name="clockDelayFactory">
        /// <inheritdoc cref="IOnlookerDetectionActor"/>
        /// </param>
        /// <param name="featureNotificationTrackerFactory">
        /// <inheritdoc cref="IOnlookerDetectionActor"/>
        /// </param>
        public OnlookerDetectionActor(IClock clock, ILoggerFactory loggerFactory, IClockTimerFactory clockTimerFactory,
                                  IClockDelayFactory clockDelayFactory, IFeatureNotificationTrackerFactory featureNotificationTrackerFactory,
                                  IActionHandler<RestoreBrightnessAction> restoreActionHandler,
                                  IActionHandler<SendSubscribedEventAction> sendSubscribedEventActionHandler,
                                  ICancellableActionHandler<DimAction> dimActionHandler)
        {
            this.clock = clock;
            this.logger = loggerFactory.CreateLogger<OnlookerDetectionActor>();

            this.onlookerWaitTimer = clockDelayFactory.CreateClockDelay(nameof(OnlookerDetectionFeature), "OnlookerWaitTimer");
            this.onlookerSnoozeTimer = clockTimerFactory.CreateClockTimer(nameof(OnlookerDetectionFeature), "OnlookerSnoozeTimer", OnSnoozeCompletion);

            // Fires only after a deferred stop delay, so a brief loss of the onlooker does not
            // restore brightness at once.
            this.onlookerAbsenceTimer = clockTimerFactory.CreateClockTimer(nameof(OnlookerDetectionFeature),
                                                                    "OnlookerAbsenceTimer",
                                                                    // Need async handler to suit the ClockTimerAction
                                                                    async () => await StopOnlookerDetection());

            // Marking as cancelled so the check for it works
            this.timerToken = new CancellationTokenSource();
            // Without this pre-cancel, the first StartOnlookerDetection would see a live token and
            // never start the detection task.
            this.timerToken.Cancel();

            this.notificationTracker = featureNotificationTrackerFactory.CreateFeatureNotificationTracker(
                typeof(OnlookerDetectionActor),
                Intel.Cst.Client.EventType.FEATURE_ACTIVE,
                Intel.Cst.Client.FeatureType.ONLOOKER_DETECTION);

            this.restoreActionHandler = restoreActionHandler;
            this.dimActionHandler = dimActionHandler;
            this.sendSubscribedEventActionHandler = sendSubscribedEventActionHandler;
        }

        /// <summary>
        /// A refresh is needed when the current dim is brighter than the new target or dimming has
        /// been turned off, or when nothing is dimmed yet but dimming is on. For example, a
        /// DimTarget of 30 gives 0.3; a current dim target of 0.5 is brighter, so it is refreshed.
        /// </summary>
        private bool ShouldRefreshDimRequest(Options options)
        {
            return (lastDimAction is not null && (lastDimAction.TargetBrightness > options.DimTarget / 100.0f
                                                  || !options.DimWhenOnlookerDetected))
                   || (lastDimAction is null && options.DimWhenOnlookerDetected);
        }

        /// <summary>
        /// Starts sequence to possibly dim the screen for an onlooker.
        ///
        /// Performs no action if this feature was stopped or has already completed.
        /// </summary>
        /// <param name="options">
        /// Detection options.
        /// </param>
        /// <param name="stoppingToken">
        /// Cleans up this method in a graceful stop.
        /// </param>
        public async Task StartOnlookerDetection(Options options, CancellationToken stoppingToken)
        {
            await featureTaskLock.WaitAsync(stoppingToken);

            try
            {
                // A new detection cancels any pending deferred stop, so an onlooker who returns
                // within the delay keeps the current state.
                await onlookerAbsenceTimer.Cancel();

                // start new task if not running
                if (timerToken.IsCancellationRequested && !onlookerDetected)
                {
                    logger.LogTrace("OnlookerDetectionActor.StartOnlookerDetection() starting.");

                    // reset cancellation and create new detection task
                    timerToken.Cancel();
                    // The old source is disposed before it is replaced. The new one is linked so
                    // that service shutdown also cancels the task.
                    timerToken.Dispose();
                    timerToken = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    featureTask = Task.Run(async () => await this.WrappedOnlookerDetectionTask(options, timerToken.Token), timerToken.Token);
                }
                else
                {
                    // Snooze state must not change while options are reapplied; otherwise a dim
                    // could be sent during a snooze.
                    await snoozeLock.WaitAsync(stoppingToken);

                    try
                    {
                        // check if onlooker detected but options have changed
                        if (onlookerDetected && ShouldRefreshDimRequest(options) && !snoozeActive)
                        {
                            logger.LogTrace("OnlookerDetectionActor.StartOnlookerDetection() Applying new options to onlooker detection state.");
                            await TryStartDimming(options, stoppingToken);
                        }
                        else if (onlookerDetected)
                        {
                            logger.LogTrace("OnlookerDetectionActor.StartOnlookerDetection() skipping; task already ran to completion.");
                        }
                        else
                        {
                            logger.LogTrace("OnlookerDetectionActor.StartOnlookerDetection() skipping; task already running.");
                        }
                    }
                    finally { snoozeLock.Release(); }
                }
            }
            finally { featureTaskLock.Release(); }
        }

        /// <inheritdoc />
        public async Task StopOnlookerDetection(int stopDelay)
        {
            //
            // Cancel detection, and start countdown for shutting
            // off the detection feature
            //
            if (!timerToken.IsCancellationRequested)
            {
                logger.LogTrace(nameof(OnlookerDetectionActor) + '.' + nameof(StopOnlookerDetection) +
                                $"({stopDelay}) Deferred stop requested but task had just started. Stopping immediately instead.");
                await StopOnlookerDetection();
            }
            else
            {
                logger.LogTrace(nameof(OnlookerDetectionActor) + '.' + nameof(StopOnlookerDetection) + $"({stopDelay}) Deferred stop requested.");
                await onlookerAbsenceTimer.Start(stopDelay);
            }
        }

        /// <inheritdoc />
        public async Task StopOnlookerDetection()
        {
            logger.LogTrace(nameof(OnlookerDetectionActor) + '.' + nameof(StopOnlookerDetection) + "() stop requested.");

            // Background tasks are stopped first so that the detection task cannot set
            // onlookerDetected again after it has been cleared below.
            await this.StopBackgroundTasks();

            await this.snoozeLock.WaitAsync();

            try
            {
                onlookerDetected = false;
                OnOnlookerActiveChange?.Invoke(this, false);

                // Only send inactive if not snoozing, since snooze is not visually impacted by this call
                if (!snoozeActive)
                {
                    await notificationTracker.SendFeatureInactive(false);
                }
            }
            finally { snoozeLock.Release(); }

            // dimActionLock is taken only after snoozeLock has been released, matching the order
            // used elsewhere (snooze, then dim) so the two locks never deadlock.
            await this.dimActionLock.WaitAsync();

            try
            {
                // Always send state restores to prevent being stuck in dimmed mode
                // And prevent outside clients from being locked out of brightness control
                if (lastDimAction is not null)
                {
                    lastDimAction = null;
                    await restoreActionHandler.SendAction(new RestoreBrightnessAction(this.GetType(), clock));
                }
            }
            finally { dimActionLock.Release(); }
        }

        /// <summary>
        /// Start snooze timer. Will cancel all ongoing operations, and perform no action until the
        /// snooze ends.
        /// </summary>
        /// <param name="snoozeTime">amount of time in ms to snooze before resuming</param>
        public async Task StartSnooze(int snoozeTime)
        {
            // TryCancelDim runs under snoozeLock, which means a completing detection cannot dim
            // between the cancel and snoozeActive being set.
            await this.snoozeLock.WaitAsync(ShutdownToken);
            try
            {
                logger.LogTrace(nameof(OnlookerDetectionActor) + '.' + nameof(StartSnooze) + $"() Snooze started for {snoozeTime} milliseconds"); 
                await this.TryCancelDim(ShutdownToken);
                await this.onlookerSnoozeTimer.Start(snoozeTime);
                snoozeActive = true;
                OnSnoozeActiveChange?.Invoke(this, true);
            }
            finally { snoozeLock.Release(); }
        }

        /// <summary>
        /// Clear any ongoing snooze timer, resume normal operation
        /// </summary>
        public async Task StopSnooze()
        {
            await this.snoozeLock.WaitAsync(ShutdownToken);

            try
            {
                logger.LogTrace(nameof(OnlookerDetectionActor) + '.' + nameof(StopSnooze) + "() Disabling any active snooze");
                if (snoozeActive)
                {
                    logger.LogTrace(nameof(OnlookerDetectionActor) + '.' + nameof(StopSnooze) + "() Snooze was active, taking deferred actions if any");
                    await this.onlookerSnoozeTimer.Cancel();

                    // Snooze completion is run here directly because the cancelled timer will not
                    // fire its own callback.
                    this.OnSnoozeCompleteActionLocked();
                }
            }
            finally { snoozeLock.Release(); }
        }

        /// <summary>
        /// Attempts to gracefully stop background tasks, and enforces
        /// that they are stopped. 
        /// </summary>
        private async Task StopBackgroundTasks()
        {
            await featureTaskLock.WaitAsync();
            try
            {
                timerToken.Cancel();

                await onlookerAbsenceTimer.Cancel();
                // Awaiting the task guarantees no detection step runs after this returns.
                // Cancellation surfacing from the await is expected and swallowed.
                await featureTask;
            }
            catch (OperationCanceledException)
            { }
            finally { featureTaskLock.Release(); }
        }

        /// <summary>
        /// Wrapper around OnlookerDetectionTask that checks for and logs
        /// unhandled exceptions.
        ///
        /// This will cancel the background task token (<see cref="timerToken"/>) on :
        /// - fatal exceptions (exceptions besides OperationCanceledException)
        /// - leaving the task normally (the onlooker detection task ultimately exits after finishing)
        /// </summary>
        /// <param name="options">
        /// Detection options.
        /// </param>
        private async Task WrappedOnlookerDetectionTask(Options options, CancellationToken stoppingToken)
        {
            try
            {
                await this.OnlookerDetectionTask(options, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // We don't record cancellations since they're not a failure
                this.logger.LogTrace(nameof(OnlookerDetectionActor) + '.' + nameof(OnlookerDetectionTask) + "() task cancelled.");
            }
            catch (Exception e)
            {
                this.logger.LogError(nameof(OnlookerDetectionActor) + '.' + nameof(OnlookerDetectionTask) + $"() halted due to {e}.");
            }
            finally
            {
                // The onlooker detection task stops itself and exits after it finishes for good
                timerToken.Cancel();
            }
        }

        /// <summary>
        /// Controls background task that performs the onlooker detection loop.
        ///
        /// This will:
        /// - Run for amount set in options.DetectionDelayInterval
        /// - Dim if onlookerDetected
        /// - Stop when snooze time set in options, clear, or cancellation token tells us to stop.
        /// </summary>
        /// <param name="options">
        /// Detection options.
        /// </param>
        private async Task OnlookerDetectionTask(Options options, CancellationToken stoppingToken)
        {
            // Guard against repeated calls
            if (onlookerDetected || lastDimAction is not null)
            {
                logger.LogTrace(nameof(OnlookerDetectionActor) + '.' + nameof(OnlookerDetectionTask) + "() Already dimmed, not running task again.");
                return;
            }

            logger.LogTrace(nameof(OnlookerDetectionActor) + '.' + nameof(OnlookerDetectionTask) + "() Onlooker wait interval starting.");

            // Delay for configured interval.
            await onlookerWaitTimer.Delay(options.DetectionDelayInterval, stoppingToken);

            logger.LogTrace(nameof(OnlookerDetectionActor) + '.' + nameof(OnlookerDetectionTask) + "() Onlooker wait interval ended.");

            //
            // We lock here so that if snooze ends while we're processing, we don't process inconsistently
            // or wrongly (such as dimming after snooze end, or sending action twice).
            //
            await this.snoozeLock.WaitAsync(stoppingToken);
            
            try
            {
                // Strictly speaking, since other guards exist this should technically be inside the if block
                onlookerDetected = true;
                OnOnlookerActiveChange?.Invoke(this, true);

                if (!snoozeActive)
                {
                    await TakeOnlookerAction(options, stoppingToken);
                }
            }
            finally { snoozeLock.Release(); }
        }

        /// <summary>
        /// Sends a dim action request to the dim action handler
        /// with the specified options.
        /// </summary>
        /// <param name="currentOptions">
        /// Detection options.
        /// </param>
        /// <param name="stoppingToken">
        /// Handles the gracefuly cleanup of this task.
        /// </param>
        private async Task TryStartDimming(Options currentOptions, CancellationToken stoppingToken)
        {
            if (currentOptions.DimWhenOnlookerDetected)
            {
                await this.dimActionLock.WaitAsync(stoppingToken);

                try
                {
                    // If there's already an action that will cause brightness to change, cancel it when the next dim action enters.
                    // This is vital to prevent strange flickering behavior if a request for the dimmer is waiting in the scheduler queue,
                    // but the detection state is changed during its wait period.
                    if (lastDimAction is not null)
                    {
                        // A queued dim that is still pending is cancelled before it can apply an
                        // outdated target, which prevents flicker.
                        await dimActionHandler.CancelAction(lastDimAction, stoppingToken);
                    }

                    // If not, we create an action with the target brightness and the specified wait interval (the default send interval).
                    DimAction dimAction = new DimAction(this.GetType(), currentOptions.DimTarget / 100.0f, currentOptions.DimmingInterval, clock);

                    // Save so that we can cancel if requested
                    lastDimAction = dimAction;

                    // We send the action afterwards, since the monitoring system can change brightness level immediately
                    // as a result of the request, and its just a bit easier to reason about this way
                    await this.dimActionHandler.SendAction(dimAction);
                }
                catch (Exception e)
                {
                    // A failed dim is logged and not rethrown, so the notification in
                    // TakeOnlookerAction is still sent.
                    logger.LogTrace(nameof(OnlookerDetectionActor) + '.' + nameof(TryStartDimming) + $"() dimming failed due to {e}");
                }
                finally { dimActionLock.Release(); }
            }
            else
            {
                // We don't want to dim, so cancel any pending request
                logger.LogTrace(nameof(OnlookerDetectionActor) + '.' + nameof(TryStartDimming) + "() dimming skipped due to user preference.");
                await this.TryCancelDim(stoppingToken);
            }

        }

        private async Task TryCancelDim(CancellationToken stoppingToken)
        {
            await dimActionLock.WaitAsync(stoppingToken);

            try
            {
                // Restore brightness (but only if we have previously dimmed) 
                if (lastDimAction is not null)
                {
                    logger.LogTrace(nameof(OnlookerDetectionActor) + '.' + nameof(TryCancelDim) + "() Restoring brightness.");
                    lastDimAction = null;
                    await restoreActionHandler.SendAction(new RestoreBrightnessAction(this.GetType(), clock), stoppingToken);
                }
            }
            finally { dimActionLock.Release(); }
        }

        /// <summary>
        /// Attempts to take the configured actions for onlookers.
        /// </summary>
        /// <param name="stoppingToken">
        /// Handles the gracefuly cleanup of this task. Optional.
        /// </param>
        private async Task TakeOnlookerAction(Options currentOptions, CancellationToken stoppingToken = default)
        {
            stoppingToken.ThrowIfCancellationRequested();

            // Perform onlooker operations (e.g dimming)
            await TryStartDimming(currentOptions, stoppingToken);

            // Send Onlooker Notifications
            await notificationTracker.SendFeatureActive(true);
        }

        /// <summary>
        /// Perform the necessary actions for snooze ending. Release snoozeLock after this method returns.
        /// </summary>
        private void OnSnoozeCompleteActionLocked()
        {
            SendSnoozeCompleteNotification();
            
            snoozeActive = false;
            OnSnoozeActiveChange?.Invoke(this, false);

            if (onlookerDetected)
            {
                TakeOnlookerAction(optionsProvider!(), ShutdownToken).ReportTaskFault(logger, nameof(OnlookerDetectionActor), "Failed to take Onlooker actions after snooze!");
            }
            else
            {
                notificationTracker.SendFeatureInactive(true).ReportTaskFault(logger, nameof(OnlookerDetectionActor), "Failed to take Onlooker actions after snooze!");
            }
        }

        /// <summary>
        /// Snooze timer only finishes when its wait period completes, so this is only called 
        /// when our requested snooze period is up.
        /// </summary>
        private async Task OnSnoozeCompletion()
        {
            await snoozeLock.WaitAsync();

            try
            {
                if (snoozeActive)
                {
                    this.OnSnoozeCompleteActionLocked();
                }
            }
            finally { snoozeLock.Release(); }
        }

        /// <summary>
        /// Sends the snooze complete event to subscribers.
        /// </summary>
        private void SendSnoozeCompleteNotification()
        {
            this.logger.LogTrace(nameof(OnlookerDetectionActor) + '.' + nameof(SendSnoozeCompleteNotification) + "() Sending Snooze complete notification.");
            // Fire-and-forget, so that sending the event never blocks while snoozeLock is held.
            Task.Run(async () => 
            {
                return await sendSubscribedEventActionHandler.SendAction(new SendSubscribedEventAction(this.GetType(), Intel.Cst.Client.EventType.SNOOZE_COMPLETE, Intel.Cst.Client.FeatureType.ONLOOKER_DETECTION)); 
            });
        }
    }
}
