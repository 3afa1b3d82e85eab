/*
 * Drives the walk-away sequence on a background task. It waits PreDimInterval, then, if OkToDim is
 * still true, it optionally dims the screen, waits LockAfterDimInterval, notifies subscribed
 * clients of a WalkAway event, locks the workstation and optionally turns the display off.
 * StartWalkAwayLock and the stop path share timerToken and featureTask under a one-permit
 * semaphore. A cancelled timerToken means no sequence is running, and the task cancels it when it
 * ends. StopWalkAwayLock stops the task and then either restores brightness or cancels the
 * outstanding dim, which lastDimAction tracks and ScreenDimmed reports.
 */
using Intel.Cst.Core.Action;
using Intel.Cst.Core.ActionHandler;
using Intel.Cst.Core.Util;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using static Intel.Cst.Core.Feature.WalkAwayLockFeature;

namespace Intel.Cst.Core.Feature.Components
{
    internal class WalkAwayLockActor : IWalkAwayLockActor
    {
        // Public
        public bool ScreenDimmed => lastDimAction != null;

        /// <summary>
        /// Read once, after the pre-dim wait; if it is false at that point, the sequence ends
        /// before any dimming or locking.
        /// </summary>
        public bool OkToDim { get; set; }

        /// <summary>
        /// Set true by every start call, even one skipped because a sequence is already running,
        /// and set false by the stop path.
        /// </summary>
        public bool FeatureActive { get; private set; } = false;

        /// <summary>
        /// Raised when the wait between dimming and locking ends by cancellation; the sequence then
        /// rethrows and stops.
        /// </summary>
        public event EventHandler OnLockAfterDimCancel;


        private readonly ILogger<WalkAwayLockActor> logger;
        private readonly IClock clock;
        private readonly IActionHandler<RestoreBrightnessAction> restoreActionHandler;
        private readonly ICancellableActionHandler<DimAction> dimActionHandler;
        private readonly IActionHandler<WorkstationLockAction> workstationLockActionHandler;
        private readonly IActionHandler<DisplayOffAction> displayOffActionHandler;
        private readonly IActionHandler<SendSubscribedEventAction> sendSubscribedEventActionHandler;

        /// <summary>
        /// Times PreDimInterval; screenLockTimer below times LockAfterDimInterval.
        /// </summary>
        private readonly IClockDelay preDimWaitTimer;
        private readonly IClockDelay screenLockTimer;

        /// <summary>
        /// Cancelled while idle; each accepted start replaces it with a fresh source linked to the
        /// caller's token.
        /// </summary>
        private CancellationTokenSource timerToken;
        /// <summary>
        /// Non-null from the moment a dim is sent until it is cancelled or brightness is restored;
        /// it is not cleared when the sequence locks.
        /// </summary>
        private DimAction lastDimAction;
        private Func<bool> sessionActiveProvider;
		private readonly SemaphoreSlim featureTaskLock = new(1, 1);
        private Task featureTask = Task.CompletedTask;

		/// <summary>
		/// Can be set once: a second assignment throws MemberAccessException. With no provider
		/// registered, the lock step always runs.
		/// </summary>
		public Func<bool> SessionActiveProvider 
        {
            set
            {
                if (sessionActiveProvider != null)
                {
                    throw new MemberAccessException("SessionActiveProvider was already registered!");
                }
                sessionActiveProvider = value;
            }
        }

        // Constructors

        public WalkAwayLockActor(
            ILogger<WalkAwayLockActor> logger,
            IClock clock,
            IActionHandler<RestoreBrightnessAction> restoreActionHandler,
            ICancellableActionHandler<DimAction> dimActionHandler,
            IActionHandler<WorkstationLockAction> workstationLockActionHandler,
            IActionHandler<DisplayOffAction> displayOffActionHandler,
            IActionHandler<SendSubscribedEventAction> sendSubscribedEventActionHandler,
            IClockDelayFactory clockDelayFactory)
        {
            this.logger = logger;
            this.clock = clock;
            this.restoreActionHandler = restoreActionHandler;
            this.dimActionHandler = dimActionHandler;
            this.workstationLockActionHandler = workstationLockActionHandler;
            this.displayOffActionHandler = displayOffActionHandler;
            this.sendSubscribedEventActionHandler = sendSubscribedEventActionHandler;

            // Created already cancelled so the first start is not treated as a running sequence.
            timerToken = new CancellationTokenSource();
            timerToken.Cancel();

            preDimWaitTimer = clockDelayFactory.CreateClockDelay(nameof(WalkAwayLockFeature), "PreDimWaitTimer");
            screenLockTimer = clockDelayFactory.CreateClockDelay(nameof(WalkAwayLockFeature), "ScreenLockTimer");
        }

        // Public

        public async Task StartWalkAwayLock(Options config, CancellationToken stoppingToken)
        {
            // Both start and stop take this permit, so a start cannot replace timerToken while a
            // stop is still awaiting the old task.
            await featureTaskLock.WaitAsync(stoppingToken);
            try
            {
				FeatureActive = true;
				// Don't restart feature when already running
				if (!timerToken.IsCancellationRequested)
				{
					logger.LogTrace($"{nameof(WalkAwayLockActor)}.{nameof(StartWalkAwayLock)}() skipping; task already running.");
					return;
				}

				logger.LogTrace($"{nameof(WalkAwayLockActor)}.{nameof(StartWalkAwayLock)}() starting.");

				timerToken.Cancel();
				timerToken.Dispose();
				// Linked, so cancelling the caller's stoppingToken also stops the sequence.
				timerToken = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
				featureTask = Task.Run(async () => await WrappedWalkAwayLockTask(config, timerToken.Token), timerToken.Token);
            } 
            finally
            {
                featureTaskLock.Release();
            }
		}

        public async Task StopWalkAwayLock(bool restoreBrightness, CancellationToken stoppingToken)
        {
            // The task is fully stopped before the screen is touched, so it cannot dim again after
            // the restore or cancel.
            await StopBackgroundTask(stoppingToken);

            // True sends a restore action and clears lastDimAction; false cancels lastDimAction if
            // one exists and does nothing otherwise.
            if (restoreBrightness)
            {
                await RestoreScreen(stoppingToken);
            }
            else
            {
                await TryCancelDim(stoppingToken);
            }
        }

        // Private

        private async Task StopBackgroundTask(CancellationToken stoppingToken)
        {
            logger.LogTrace($"{nameof(WalkAwayLockActor)}.{nameof(StopBackgroundTask)}() stop requested.");
            await featureTaskLock.WaitAsync(stoppingToken);
            try
            {
				FeatureActive = false;
				timerToken.Cancel();
                // Cancellation and faults from the task are swallowed here; only the semaphore
                // wait above can throw to the caller.
                await featureTask;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                logger.LogTrace($"{nameof(WalkAwayLockActor)}.{nameof(StopBackgroundTask)}() Background task was in exception state: {e}");
            }
			finally	
            {
                featureTaskLock.Release();
            }
		}

        private async Task RestoreScreen(CancellationToken stoppingToken)
        {
            // lastDimAction is cleared only after the send completes, so if the send throws,
            // ScreenDimmed stays true.
            await restoreActionHandler.SendAction(new(GetType(), clock), stoppingToken);
            lastDimAction = null;
        }

        private async Task TryCancelDim(CancellationToken stoppingToken)
        {
            if (lastDimAction != null)
            {
                await dimActionHandler.CancelAction(lastDimAction, stoppingToken);
                lastDimAction = null;
            }
        }

        private async Task TryStartDimming(Options currentOptions, CancellationToken stoppingToken)
        {
            if (currentOptions.DimScreen)    // when user selects dim screen
            {
                try
                {
                    // Cancels any previous dim first, so at most one dim action is tracked.
                    await TryCancelDim(stoppingToken);
                    // NotPresentDimTarget is a percentage turned into a fraction: a target of 30
                    // becomes 0.3f.
                    lastDimAction = new(GetType(), currentOptions.NotPresentDimTarget / 100f, currentOptions.DimmingInterval, clock);

                    // Any failure here, including cancellation, is logged and the sequence goes on
                    // to the lock wait.
                    await dimActionHandler.SendAction(lastDimAction);
                }
                catch (Exception e)
                {
                    logger.LogTrace($"{nameof(WalkAwayLockActor)}.{nameof(TryStartDimming)}() dimming failed due to {e}, but that's ok.");
                }
            }
            else
            {
                logger.LogTrace($"{nameof(WalkAwayLockActor)}.{nameof(TryStartDimming)}() dimming skipped due to user preference.");
            }
        }

        private async Task TryLockWorkstation()
        {
            // A missing provider counts as an active session; when a provider is set, the lock is
            // sent only if it returns true.
            if (sessionActiveProvider == null || sessionActiveProvider())
            {
                try
                {
                    await workstationLockActionHandler.SendAction(new(GetType(), clock));
                }
                catch (Exception e)
                {
                    logger.LogError($"{nameof(WalkAwayLockActor)}.{nameof(TryLockWorkstation)}() lock failed due to {e}.");
                }
            }
            else
            {
                logger.LogTrace($"{nameof(WalkAwayLockActor)}.{nameof(TryLockWorkstation)}() No session active, not locking again.");
            }
        }

        private async Task TryTurnOffScreen(bool shouldTurnOff)
        {
            // Driven by DisplayOffAfterLock from the options; a failure is logged and not
            // rethrown.
            if (shouldTurnOff)
            {
                try
                {
                    await displayOffActionHandler.SendAction(new(GetType(), clock));
                }
                catch (Exception e)
                {
                    logger.LogError($"{nameof(WalkAwayLockActor)}.{nameof(TryTurnOffScreen)}() display off failed due to {e}.");
                }
            }
            else
            {
                logger.LogTrace($"{nameof(WalkAwayLockActor)}.{nameof(TryTurnOffScreen)}() screen off skipped due to user preference.");
            }
        }

        private async Task WrappedWalkAwayLockTask(Options config, CancellationToken stoppingToken)
        {
            try
            {
                await WalkAwayLockTask(config, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                logger.LogTrace($"{nameof(WalkAwayLockActor)}.{nameof(WalkAwayLockTask)}() cancelled.");
            }
            catch (Exception e)
            {
                logger.LogError($"{nameof(WalkAwayLockActor)}.{nameof(WalkAwayLockTask)}() halted due to {e}.");
            }
            finally
            {
				// Marks the sequence as finished so the next start is accepted; it runs whether
				// the sequence completed, was cancelled or failed.
				timerToken.Cancel();
			}
		}

        private async Task WalkAwayLockTask(Options config, CancellationToken stoppingToken)
        {
            logger.LogTrace($"{nameof(WalkAwayLockActor)}.{nameof(WalkAwayLockTask)}() PreDimInterval wait starting.");
            // Cancellation during this wait reaches the wrapper without raising
            // OnLockAfterDimCancel.
            await preDimWaitTimer.Delay(config.PreDimInterval, stoppingToken);
            logger.LogTrace($"{nameof(WalkAwayLockActor)}.{nameof(WalkAwayLockTask)}() PreDimInterval wait ended.");

            // Returning here still reaches the wrapper's finally, so timerToken is cancelled and a
            // later start can run.
            if (!OkToDim)
            {
                logger.LogTrace($"{nameof(WalkAwayLockActor)}.{nameof(WalkAwayLockTask)}() skipped.");
                // skip screen-dimming and screen-locking
                return;
            }

            await TryStartDimming(config, stoppingToken);

            logger.LogTrace($"{nameof(WalkAwayLockActor)}.{nameof(WalkAwayLockTask)}() LockAfterDimInterval wait started.");
            try
            {
                await screenLockTimer.Delay(config.LockAfterDimInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the wrapper logs the cancellation and the rest of the sequence is
                // skipped.
                OnLockAfterDimCancel?.Invoke(this, EventArgs.Empty);
                throw;
            }
            logger.LogTrace($"{nameof(WalkAwayLockActor)}.{nameof(WalkAwayLockTask)}() LockAfterDimInterval wait ended.");
            // Send event to client to engage immediately.
            try
            {
                // Sent before locking; if the send fails, the failure is logged and locking still
                // goes ahead.
                await sendSubscribedEventActionHandler.SendAction(new(GetType(), Client.EventType.WalkAway, Client.FeatureType.WalkAwayLock, null, null), stoppingToken);
            }
            catch (Exception e)
            {
                logger.LogError($"{nameof(WalkAwayLockActor)}.{nameof(WalkAwayLockTask)}() Unable to send notification of WAL to client. Exception: {e}");
            }

            // These two steps ignore stoppingToken, so once the sequence reaches them they run
            // even if a stop arrives.
            await TryLockWorkstation();
            await TryTurnOffScreen(config.DisplayOffAfterLock);
        }
    }
}
