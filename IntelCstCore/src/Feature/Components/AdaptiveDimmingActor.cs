/*
 * Runs adaptive screen dimming: StartAdaptiveDimming launches a background task that waits a
 * pre-dim delay and then, if OkToDim is still set, sends a dim action and raises OnDimStarted.
 * StopAdaptiveDimming cancels that task, waits for it, sends a brightness restore and reports the
 * feature inactive. featureTaskLock serializes Start and Stop. dimActionLock guards lastDimAction
 * and every dim, re-dim or restore send. When the timer source is not cancelled, a pre-dim wait is
 * pending; when lastDimAction is non-null, the screen is dimmed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using static Intel.Cst.Core.Feature.AdaptiveDimmingFeature;
using Intel.Cst.Client;
using Intel.Cst.Core.Util;
using Intel.Cst.Core.Action;
using Intel.Cst.Core.ActionHandler;

namespace Intel.Cst.Core.Feature.Components
{
    class AdaptiveDimmingActor : IAdaptiveDimmingActor
    {
        readonly ILogger<AdaptiveDimmingActor> logger;
        readonly IClock clock;

        readonly IActionHandler<RestoreBrightnessAction> restoreActionHandler;
        readonly ICancellableActionHandler<DimAction> dimActionHandler;
        readonly IFeatureNotificationTracker notificationTracker;

        Task featureTask = Task.CompletedTask;
        /// <summary>
        /// Used as a running flag as well as a token. Start treats a cancelled source as idle and
        /// replaces it with a fresh linked source. The task wrapper cancels it when the task ends.
        /// </summary>
        CancellationTokenSource timerToken;
        readonly SemaphoreSlim featureTaskLock = new SemaphoreSlim(1, 1);
        readonly SemaphoreSlim dimActionLock = new SemaphoreSlim(1, 1);
        readonly IClockDelay preDimTimer;
        /// <summary>
        /// Set only by the background task and by UpdateDimRequest, and cleared only by
        /// StopAdaptiveDimming after the restore is sent.
        /// </summary>
        DimAction lastDimAction = null;
        /// <summary>
        /// Chooses which configured dim target applies. Because it starts false, a first Start with
        /// notPresent false skips UpdateDimRequest.
        /// </summary>
        bool isNotPresent = false;
        public event EventHandler<int> OnDimStarted;
        public bool OkToDim { get; set; }
        public bool DimmingActive { get => lastDimAction != null; }

        public bool FeatureActive { get; private set; }


        public AdaptiveDimmingActor(
            ILogger<AdaptiveDimmingActor> logger,
            IActionHandler<RestoreBrightnessAction> restoreActionHandler,
            ICancellableActionHandler<DimAction> dimActionHandler,
            IFeatureNotificationTrackerFactory featureNotificationTrackerFactory,
            IClockDelayFactory clockDelayFactory,
            IClock clock)
        {
            this.logger = logger;
            this.clock = clock;

            this.restoreActionHandler = restoreActionHandler;
            this.dimActionHandler = dimActionHandler;
            this.preDimTimer = clockDelayFactory.CreateClockDelay(nameof(AdaptiveDimmingFeature), "PreDimTimer");
            notificationTracker = featureNotificationTrackerFactory.CreateFeatureNotificationTracker(typeof(AdaptiveDimmingFeature), Intel.Cst.Client.EventType.ADAPTIVE_DIMMING, FeatureType.AdaptiveDimming);

            // Created already cancelled so that the idle check in StartAdaptiveDimming lets the
            // first call start a task.
            timerToken = new CancellationTokenSource();
            timerToken.Cancel(); // start with no timer running
        }

        public async Task StartAdaptiveDimming(int preDimTime, bool notPresent, Options config, CancellationToken stoppingToken)
        {
            await featureTaskLock.WaitAsync(stoppingToken);
            try
            {
                FeatureActive = true;
                // Only a change in presence triggers a re-target. UpdateDimRequest acts only if
                // the screen is already dimmed.
                if (isNotPresent != notPresent)
                {
                    isNotPresent = notPresent;
                    await UpdateDimRequest(isNotPresent ? config.NotPresentDimTarget : config.DisengagedDimTarget, stoppingToken);
                }

                // A pending wait or a dimmed screen blocks a restart. Repeated Start calls
                // therefore neither reset the pre-dim delay nor dim twice, and after a dim only
                // Stop clears DimmingActive.
                if (!timerToken.IsCancellationRequested || DimmingActive)
                {
                    logger.LogTrace($"{nameof(AdaptiveDimmingActor)}.{nameof(StartAdaptiveDimming)}() skipping; AD already active. Screen dimmed status: {DimmingActive}");
                }
                else
                {
                    logger.LogTrace($"{nameof(AdaptiveDimmingActor)}.{nameof(StartAdaptiveDimming)}() starting.");
                    // begin AD task
                    timerToken.Cancel();
                    timerToken.Dispose();
                    timerToken = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    // Not awaited here; StopAdaptiveDimming awaits featureTask after cancelling
                    // it.
                    featureTask = Task.Run(async () =>
                    {
                        await WrappedAdaptiveDimmingTask(preDimTime, config, timerToken.Token);
                    }, timerToken.Token);
                }
            }
            finally
            {
                featureTaskLock.Release();
            }
        }

        async Task UpdateDimRequest(int newRequestBrightness, CancellationToken cancellationToken)
        {
            await dimActionLock.WaitAsync(cancellationToken);
            try
            {
                // Converts a percent target to a fraction. For example, a dim at 50 has
                // TargetBrightness 0.5, and a not-present target of 30 gives 0.3. Since 0.3 < 0.5,
                // the dim is deepened; a higher target leaves the current dim unchanged.
                float newRequestBrightnessPct = newRequestBrightness / 100.0f;
                if (DimmingActive && newRequestBrightnessPct < lastDimAction.TargetBrightness)
                {
                    logger.LogTrace($"{nameof(AdaptiveDimmingActor)}.{nameof(UpdateDimRequest)}() User presence changed with screen dimmed. Updating dim request to {(isNotPresent ? "not present" : "disengaged")} dim level.");
                    // Keeps the previous dim duration but passes no clock.
                    DimAction newDimRequest = new DimAction(typeof(AdaptiveDimmingActor), newRequestBrightnessPct, lastDimAction.TargetDuration, null);
                    // The new request is sent before the old one is cancelled, so a dim request
                    // stays outstanding throughout the swap.
                    await dimActionHandler.SendAction(newDimRequest, cancellationToken);
                    await dimActionHandler.CancelAction(lastDimAction, cancellationToken);
                    lastDimAction = newDimRequest;
                }
                else if (DimmingActive)
                {
                    logger.LogTrace($"{nameof(AdaptiveDimmingActor)}.{nameof(UpdateDimRequest)}() Requested dim level {newRequestBrightness}% is the same or higher than current AD dim request, not changing setpoint");
                }
            }
            catch (Exception e)
            {
                // Failures are only logged. If the send fails, lastDimAction keeps the previous
                // request.
                logger.LogTrace($"{nameof(AdaptiveDimmingActor)}.{nameof(UpdateDimRequest)}() Error updating dim request: {e}");
            }
            finally
            {
                dimActionLock.Release();
            }
        }

        public async Task StopAdaptiveDimming(CancellationToken stoppingToken)
        {
            await featureTaskLock.WaitAsync(stoppingToken);
            try
            {
                FeatureActive = false;
                logger.LogTrace($"{nameof(AdaptiveDimmingActor)}.{nameof(StopAdaptiveDimming)}() stop requested.");
                // Cancelling first ends any pending pre-dim wait so the await below returns
                // promptly. A task cancelled before it ran surfaces as OperationCanceledException,
                // which is ignored.
                timerToken.Cancel();

                // cancel existing AD task at task timeout and stop listening for updates
                try
                {
                    await featureTask;
                }
                catch (OperationCanceledException) { }
                catch (Exception e)
                {
                    logger.LogError($"{nameof(AdaptiveDimmingActor)}.{nameof(StopAdaptiveDimming)}() Background task threw exception: {e}");
                }

                // By this point the background task has finished, so no dim from it can land after
                // this restore. The restore is sent even if no dim was ever issued.
                await dimActionLock.WaitAsync(stoppingToken);
                try
                {
                    await restoreActionHandler.SendAction(new RestoreBrightnessAction(typeof(AdaptiveDimmingActor), clock), stoppingToken);
                    lastDimAction = null;
                }
                finally
                {
                    dimActionLock.Release();
                }

                // Sent after the lock-protected restore has completed.
                await notificationTracker.SendFeatureInactive(false);
            }
            finally
            {

                featureTaskLock.Release();
            }

        }

        private async Task WrappedAdaptiveDimmingTask(int preDimTime, Options currentOptions, CancellationToken stoppingToken)
        {
            try
            {
                // Cancellation and all other exceptions are caught here, so featureTask only
                // faults or cancels when Task.Run's token is cancelled before the task starts.
                await AdaptiveDimmingTask(preDimTime, currentOptions, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // do nothing
                logger.LogTrace($"{nameof(AdaptiveDimmingActor)}.{nameof(AdaptiveDimmingTask)}() cancelled.");
            }
            catch (Exception e)
            {
                logger.LogError($"{nameof(AdaptiveDimmingActor)}.{nameof(AdaptiveDimmingTask)}() halted due to {e}.");
            }
            finally
            {
                // Marks the timer idle on every exit path, which lets a later Start launch a new
                // task if no dim is active.
                timerToken.Cancel(); // cancel the AD timer, avoid outstanding timer entry
            }
        }

        private async Task AdaptiveDimmingTask(int preDimTime, Options currentOptions, CancellationToken stoppingToken)
        {
            logger.LogTrace($"{nameof(AdaptiveDimmingActor)}.{nameof(AdaptiveDimmingTask)}() PreDimInterval wait starting.");
            // A cancelled token aborts the wait by throwing, which the wrapper catches.
            await preDimTimer.Delay(preDimTime, stoppingToken);
            logger.LogTrace($"{nameof(AdaptiveDimmingActor)}.{nameof(AdaptiveDimmingTask)}() PreDimInterval wait ended.");

            // OkToDim is read only after the delay, so a change during the wait decides the
            // outcome.
            if (!OkToDim)
            {
                logger.LogTrace($"{nameof(AdaptiveDimmingActor)}.{nameof(AdaptiveDimmingTask)}() skipped due to virtual presence.");
                return;
            }

            await dimActionLock.WaitAsync(stoppingToken);
            try
            {
                // Reads isNotPresent at dim time rather than at start, so a presence change during
                // the wait picks the matching target.
                float brightness = (isNotPresent ? currentOptions.NotPresentDimTarget : currentOptions.DisengagedDimTarget) / 100.0f;
                lastDimAction = new DimAction(typeof(AdaptiveDimmingActor), brightness, currentOptions.DimmingInterval, clock);
                // Sent with CancellationToken.None so that, once the lock is held, Stop cannot
                // abandon the send midway and leave lastDimAction set without a delivered action.
                await dimActionHandler.SendAction(lastDimAction, CancellationToken.None);
            }
            finally
            {
                dimActionLock.Release();
            }

            // Subscribers receive MispredictionTimeWindow as the event argument.
            OnDimStarted?.Invoke(this, currentOptions.MispredictionTimeWindow);
            await notificationTracker.SendFeatureActive(false);


            logger.LogTrace($"{nameof(AdaptiveDimmingActor)}.{nameof(AdaptiveDimmingTask)}() AD task complete!");
        }

    }
}
