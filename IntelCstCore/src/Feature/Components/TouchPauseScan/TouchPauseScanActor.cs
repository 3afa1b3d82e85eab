/*
 * Runs a one-shot background task that waits an optional activation delay and then sends a
 * TouchPauseScanAction with enable set to true; disabling later sends the matching action with
 * enable false. EnableTouchPauseScan and DisableTouchPauseScan are serialized by a one-permit
 * semaphore and share timerToken, featureTask and touchPauseScanActive. A cancelled timerToken
 * means no task is running, and the task cancels it itself when it finishes. touchPauseScanActive
 * stays true from enable until disable, so a second enable is ignored even after the task has
 * ended, and only disable clears it.
 */
using Intel.Cst.Core.Action;
using Intel.Cst.Core.ActionHandler;
using Intel.Cst.Core.Util;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Core.Feature.Components.TouchPauseScan
{
    internal class TouchPauseScanActor : ITouchPauseScanActor
    {
        private readonly ILogger<TouchPauseScanActor> logger;
        private readonly IActionHandler<TouchPauseScanAction> handler;

        /// <summary>
        /// Delay source used only for the activation wait before the action is sent.
        /// </summary>
        private readonly IClockDelay preTouchPauseScanTimer;

        /// <summary>
        /// Set by enable and cleared only by disable; it decides whether disable sends the undo
        /// action.
        /// </summary>
        private bool touchPauseScanActive;
        /// <summary>
        /// Cancelled whenever no background task is running; each accepted enable replaces it with
        /// a new linked source.
        /// </summary>
        private CancellationTokenSource timerToken;
        private Task featureTask = Task.CompletedTask;
		
        /// <summary>
        /// One permit, so enable and disable never interleave their reads and writes of the fields
        /// above.
        /// </summary>
        private readonly SemaphoreSlim featureTaskLock = new(1, 1);

        public TouchPauseScanActor(
            ILogger<TouchPauseScanActor> logger,
            IActionHandler<TouchPauseScanAction> handler,
            IClockDelayFactory clockDelayFactory)
        {
            this.logger = logger;
            this.handler = handler;

            preTouchPauseScanTimer = clockDelayFactory.CreateClockDelay(nameof(TouchPauseScanFeature), "preTouchPauseScanTimer");
            touchPauseScanActive = false;
            // Created already cancelled so the first enable sees no running task.
            timerToken = new CancellationTokenSource();
            timerToken.Cancel();
        }

        public async Task EnableTouchPauseScan(int activationDelay, CancellationToken stoppingToken)
        {
            // If stoppingToken is cancelled during this wait, it throws before the try, so Release
            // is never called for a permit that was not taken.
            await featureTaskLock.WaitAsync(stoppingToken);
            try
            {
				// Don't restart feature when already running
				if (!(timerToken.IsCancellationRequested) || touchPauseScanActive)
				{
					logger.LogTrace("{ClassName}.{MethodName}() skipping; TPS already active. TPS status: {ActiveStatus}", nameof(TouchPauseScanActor), nameof(EnableTouchPauseScan), touchPauseScanActive);
					return;
				}

				logger.LogTrace("{ClassName}.{MethodName}() starting.", nameof(TouchPauseScanActor), nameof(EnableTouchPauseScan));

				// Marked active before the task starts, so disable still sends the undo action
				// even if it cancels the task during the delay.
				touchPauseScanActive = true;
				timerToken.Cancel();
				timerToken.Dispose();
				// Linked to stoppingToken, so cancelling either the caller's token or this source
				// stops the wait.
				timerToken = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
				// Passing the token to Task.Run means the task can end up cancelled without
				// running if the token is already cancelled; disable catches that case.
				featureTask = Task.Run(async () => await WrappedTouchPauseScanTask(activationDelay, timerToken.Token), timerToken.Token);
            }
            finally
            {
                featureTaskLock.Release();
            }
		}

        private async Task WrappedTouchPauseScanTask(int activationDelay, CancellationToken stoppingToken)
        {
            try
            {
                await SetTouchPauseScanStatus(true, activationDelay, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                this.logger.LogTrace("{ClassName}.{MethodName}() cancelled", nameof(TouchPauseScanActor), nameof(SetTouchPauseScanStatus));
            }
            catch (Exception e)
            {
                this.logger.LogTrace(e, "{ClassName}.{MethodName}() halted due to {Exception}", nameof(TouchPauseScanActor), nameof(SetTouchPauseScanStatus), e);
            }
            finally
            {
				// Marks the task as finished so the check in a later enable sees a cancelled
				// token.
				timerToken.Cancel();
			}
		}

        private async Task SetTouchPauseScanStatus(bool enable, int activationDelay, CancellationToken stoppingToken)
        {
            // A zero or negative delay skips the wait entirely; disable relies on this by passing
            // 0.
            if (activationDelay > 0)
            {
                logger.LogTrace("{ClassName}.{MethodName}() TouchPauseScan ActivationDelay wait starting", nameof(TouchPauseScanActor), nameof(SetTouchPauseScanStatus));
                await preTouchPauseScanTimer.Delay(activationDelay, stoppingToken);
                logger.LogTrace("{ClassName}.{MethodName}() TouchPauseScan ActivationDelay wait ended", nameof(TouchPauseScanActor), nameof(SetTouchPauseScanStatus));
            }
			
			try
			{
				// enable is true from the enable path and false from the disable path; the third
				// argument is passed as null.
				TouchPauseScanAction TPSAction = new(GetType(), enable, null);
				await handler.SendAction(TPSAction);
				logger.LogTrace("{ClassName}.{MethodName}() {Action} Touch Scan", nameof(TouchPauseScanActor), nameof(SetTouchPauseScanStatus), enable ? "Pausing" : "Enabling");
			}
			catch (Exception e)
			{
				// Send failures are logged here and not rethrown, so neither caller sees them.
				logger.LogError(e, "{ClassName}.{MethodName}() Unable to {Action} touch scanning! Exception: {Ex}", nameof(TouchPauseScanActor), nameof(SetTouchPauseScanStatus), enable ? "pause" : "resume", e);
			}
		}

        public async Task DisableTouchPauseScan(CancellationToken stoppingToken)
        {
            await featureTaskLock.WaitAsync(stoppingToken);
            try
            {
				logger.LogTrace("{ClassName}.{MethodName}() stop requested.", nameof(TouchPauseScanActor), nameof(DisableTouchPauseScan));

				// Cuts short any pending activation wait; the wrapper catches the resulting
				// cancellation.
				timerToken.Cancel();
                try 
                {
                    // Lets the task settle first, so its own send and its final timerToken.Cancel
                    // happen before the undo action.
                    await featureTask;
                }
                catch (OperationCanceledException) 
                {
                    // background task was cancelled; ignore 
                }
                catch (Exception e) 
                {
                    logger.LogTrace(e, "{ClassName}.{MethodName}() Background task threw exception:{Exception}", nameof(TouchPauseScanActor), nameof(DisableTouchPauseScan), e);
                }

                // Example: enable with a delay of 500 and then disable after 200. The wait is cut
                // short and nothing was sent, but the flag is still true, so the false action is
                // still sent.
                if (touchPauseScanActive)
                {                
                    touchPauseScanActive = false;
                    await SetTouchPauseScanStatus(false, 0, stoppingToken);    // restore normal activation without delay
                }
                else
                {
                    logger.LogTrace("{ClassName}.{MethodName}() skipping; TPS already inactive.", nameof(TouchPauseScanActor), nameof(DisableTouchPauseScan));

                }
            }
			finally
            {
                featureTaskLock.Release();
            }
        }

    }// TouchPauseScanActor
}
