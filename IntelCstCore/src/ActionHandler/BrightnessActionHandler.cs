/*
 * Lowers display brightness gradually for dim requests from features, and puts it back to a saved
 * restore point when those requests are withdrawn, when the host starts or stops, and when the
 * system leaves connected standby. Dim records the starting brightness and a restore point, also
 * persisted in the data vault as an integer scaled by 10000. It then adds a DimmingFunction to the
 * store and restarts a background DimTask, which every STEP_MS applies the darkest setpoint of all
 * stored functions. Restore removes one feature's requests and, when none remain, stops DimTask
 * and retries setting the restore point until the monitor reads it back. Dim, Restore, StopAsync
 * and the standby handler serialize on actionLock, while the store has its own lock because
 * DimTask and CancelAction use it without actionLock.
 */
using System.Threading.Channels;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Intel.Ipf.CoreLib;
using Intel.Cst.Core.Action;
using Intel.Cst.Core.QueryHandler;
using Intel.Cst.Core.EventSource;
using Intel.Cst.Core.EventSource.NonIpf;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Intel.Cst.Core.Query;
using Intel.Cst.Core.Util.MathExtensions;

namespace Intel.Cst.Core.ActionHandler
{
    /// <summary>
    /// Serves RestoreBrightnessAction through SendAction and DimAction through SendAction and
    /// CancelAction, and runs as a hosted service whose lifetime is bracketed by StartAsync and
    /// StopAsync; brightness values are fractions, and ExecuteRestore accepts only 0 to 1.
    /// </summary>
    internal class BrightnessActionHandler
        : IActionHandler<RestoreBrightnessAction>
        , ICancellableActionHandler<DimAction>
        , IHostedService
    {
        /// <summary>
        /// Period of one DimTask frame in milliseconds; the delay follows each step, so every
        /// dimming profile is sampled at most ten times a second.
        /// </summary>
        internal const int STEP_MS = 100;

        /// <summary>
        /// Attempt limit shared by BrightnessRestoreRetryLoop and BrightnessDimRetryLoop; in the
        /// restore loop a rejected call (IpfException) also uses up one attempt.
        /// </summary>
        private const int BRIGHTNESS_NUM_RETRIES = 5;

        private readonly ILogger<BrightnessActionHandler> logger;
        private readonly IEventSource<ConnectedStandbyEvent> connectedStandbyEventSource;
        private readonly IBrightnessController brightnessController;
        private readonly IBrightnessVerifier brightnessVerifier;
        /// <summary>
        /// These three data vault handlers keep the restore point under WELNOBEX /
        /// RestorePointBrightness as an integer scaled by 10000, so 0.8 is written as 8000 and read
        /// back as 8000 / 10000.
        /// </summary>
        private readonly IActionHandler<WriteExternalStoreVariableAction> dataVaultWriteHandler;
        private readonly IActionHandler<ClearExternalStoreVariableAction> dataVaultClearHandler;
        private readonly IDataQueryHandler<ExternalStoreQuery, object> dataVaultReadHandler;

        private readonly IBrightnessEventReporter brightnessEventReporter;
        private readonly IBrightnessRestoreEventReporter brightnessRestoreEventReporter;
        private readonly IClock clock;        

        /// <summary>
        /// Async mutex with one slot. SemaphoreSlim is not reentrant, so code already running under
        /// it, such as ExecuteRestore and StopDimTask, must never wait on it again.
        /// </summary>
        private readonly SemaphoreSlim actionLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Holds the active dim requests; DimTask reads it and CancelAction changes it without
        /// actionLock, hence its internal lock.
        /// </summary>
        private readonly BrightnessActionStore actionStore;

        /// <summary>
        /// Starts completed so StopDimTask can await it before any dim has happened.
        /// </summary>
        private Task dimTask = Task.CompletedTask;
        /// <summary>
        /// Cancels the current DimTask; Dim replaces it with a new source only after the old task
        /// has stopped.
        /// </summary>
        private CancellationTokenSource dimmingStoppedTokenSource;

        /// <summary>
        /// Brightness this handler last applied or read, used as the baseline StepDimmer compares
        /// setpoints against; StepDimmer only ever moves it down.
        /// </summary>
        private float currentBrightness;
        /// <summary>
        /// float.MaxValue means no restore point; ExecuteRestore's 0 to 1 range check rejects it,
        /// and StopAsync tests for it explicitly.
        /// </summary>
        private float restorePointBrightness = float.MaxValue;
        /// <summary>
        /// Set by HandleConnectedStandby; while true, ExecuteRestore does nothing.
        /// </summary>
        private bool isInConnectedStandby = false;

        public BrightnessActionHandler(
            ILoggerFactory loggerFactory,
            IActionHandler<WriteExternalStoreVariableAction> dataVaultWriteHandler,
            IActionHandler<ClearExternalStoreVariableAction> dataVaultClearHandler,
            IDataQueryHandler<ExternalStoreQuery, object> dataVaultReadHandler,
            IEventSource<ConnectedStandbyEvent> connectedStandbyEventSource,
            IBrightnessController brightnessController,
            IBrightnessVerifier brightnessVerifier,
            IBrightnessEventReporter brightnessEventReporter,
            IBrightnessRestoreEventReporter brightnessRestoreEventReporter,
            IClock clock)
        {
            logger = loggerFactory.CreateLogger<BrightnessActionHandler>();

            this.brightnessController = brightnessController;
            this.brightnessVerifier = brightnessVerifier;
            this.clock = clock;
            this.dataVaultClearHandler = dataVaultClearHandler;
            this.dataVaultReadHandler = dataVaultReadHandler;
            this.connectedStandbyEventSource = connectedStandbyEventSource;
            this.dataVaultWriteHandler = dataVaultWriteHandler;
            this.brightnessEventReporter = brightnessEventReporter;
            this.brightnessRestoreEventReporter = brightnessRestoreEventReporter;

            actionStore = new BrightnessActionStore(loggerFactory.CreateLogger<BrightnessActionStore>());
            // A source that is already cancelled keeps the first StopDimTask call harmless:
            // cancelling again does nothing and the awaited task is already complete.
            dimmingStoppedTokenSource = new CancellationTokenSource();
            dimmingStoppedTokenSource.Cancel();
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            logger.LogTrace("{0}.{1}() started.", nameof(BrightnessActionHandler), nameof(StartAsync));

            await connectedStandbyEventSource.RegisterEventHandler(HandleConnectedStandby);
            // The store is emptied before Restore, so RemoveFeatureDimRequests removes nothing,
            // sends no event and reports zero remaining; Restore then reads the restore point left
            // in the data vault and applies it through ExecuteRestore.
            actionStore.Clear();
            // Restore brightness when the service starts
            await Restore(new RestoreBrightnessAction(typeof(BrightnessActionHandler), clock));

            logger.LogTrace("{0}.{1}() complete.", nameof(BrightnessActionHandler), nameof(StartAsync));
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            try
            {
                logger.LogTrace("{0}.{1}() started.", nameof(BrightnessActionHandler), nameof(StopAsync));

                // If this wait is cancelled, the OperationCanceledException skips both the lock
                // release and the unregistering below and is only logged as a warning.
                await actionLock.WaitAsync(cancellationToken);

                try
                {
                    // Stopping and awaiting DimTask first means no dim step can run after the
                    // brightness is set below.
                    await StopDimTask();

                    // Only the sentinel is checked here, not the 0 to 1 range ExecuteRestore
                    // applies, and the value is set once with no read-back or retry.
                    if (!restorePointBrightness.Equals(float.MaxValue))
                    {
                        try
                        {
                            await brightnessController.SetDisplaySoftBrightness(restorePointBrightness);
                        }
                        finally
                        {
                            restorePointBrightness = float.MaxValue;
                            // Runs even if setting brightness threw, and passes
                            // CancellationToken.None so a cancelled stop token cannot skip
                            // clearing the persisted point.
                            await dataVaultClearHandler.SendAction(new ClearExternalStoreVariableAction(typeof(BrightnessActionHandler), WelnobexDataVault.DvNamespace.WELNOBEX, WelnobexDataVault.DvKey.RestorePointBrightness), CancellationToken.None);
                            actionStore.Clear();
                        }
                    }
                }
                finally
                {
                    actionLock.Release();
                    // In the finally, so unregistering happens whether or not the restore
                    // succeeded.
                    await connectedStandbyEventSource.UnregisterEventHandler(HandleConnectedStandby);
                    logger.LogTrace("{0}.{1}() complete.", nameof(BrightnessActionHandler), nameof(StopAsync));
                }
            }
            catch (OperationCanceledException)
            {
                logger.LogWarning("{0}.{1}() Operation cancelled, unable to complete restore!", nameof(BrightnessActionHandler), nameof(StopAsync));
            }
            catch (Exception wtf)
            {
                logger.LogError("{0}.{1}() Unable to complete brightness restore due to exception: {2}", nameof(BrightnessActionHandler), nameof(StopAsync), wtf);
            }
        }

        /// <summary>
        /// As async void, nothing can await it or observe its exceptions, so all of them are caught
        /// and logged below; a null event is ignored without touching the lock.
        /// </summary>
        private async void HandleConnectedStandby(object sender, ConnectedStandbyEvent connectedStandbyEvent)
        {            
            try
            {
                if (connectedStandbyEvent is not null)
                {
                    logger.LogTrace("{0}.{1}({2}) started.", nameof(BrightnessActionHandler), nameof(HandleConnectedStandby), connectedStandbyEvent.enteredConnectedStandby);
                    await actionLock.WaitAsync(); // a hard restore might take more than the display timeout without yielding, so no cancellation token!
                    try
                    {
                        // It is unknown whether brightness locks will impact WoV screen brightness in S0ix so don't modify brightness if also dimming
                        isInConnectedStandby = connectedStandbyEvent.enteredConnectedStandby;
                        // Entering standby only sets the flag, which blocks ExecuteRestore.
                        // Leaving standby does a hard restore only when no dim request is stored;
                        // otherwise the running dims keep the screen dimmed.
                        if (connectedStandbyEvent.enteredConnectedStandby == false && actionStore.Count <= 0)
                        {
                            await ExecuteRestore();
                        }
                        else if (connectedStandbyEvent.enteredConnectedStandby == false)
                        {
                            // Dimming is active - don't do a final restore
                            logger.LogTrace("{0}.{1}() Dim request(s) from other features are active - not doing a hard restore.", nameof(BrightnessActionHandler), nameof(HandleConnectedStandby));
                        }
                    }
                    finally
                    {
                        actionLock.Release();
                    }
                }
            }
            catch (Exception wtf)
            {
                logger.LogError("{0}.{1}() Error handling CS event: {2}", nameof(BrightnessActionHandler), nameof(HandleConnectedStandby), wtf);
            }
        }

        /// <summary>
        /// Forgets the restore point in memory and asks the data vault to clear its copy; it is
        /// called only after the retry loop has confirmed the restore.
        /// </summary>
        private async Task ResetRestorePoint()
        {
            restorePointBrightness = float.MaxValue;
            await dataVaultClearHandler.SendAction(new ClearExternalStoreVariableAction(typeof(BrightnessActionHandler), WelnobexDataVault.DvNamespace.WELNOBEX, WelnobexDataVault.DvKey.RestorePointBrightness));
        }

        /// <summary>
        /// Example: restore point 0.8 and monitor at 0.4. The first pass sets 0.8, reads back 0.8,
        /// reports BrightnessRestoreCompleteEvent and clears the restore point. If the monitor
        /// already reads 0.9, nothing is set and the loop ends on its first check.
        /// </summary>
        private async Task BrightnessRestoreRetryLoop()
        {
            try
            {
                // It is unknown whether brightness locks will impact WoV screen brightness in S0ix so keep track of true display brightness to monitor / fix if required
                float actualScreenBrightness = await brightnessVerifier.GetCurrentMonitorBrightness();
                int retryBrightness = 0;

                // CST sends the restore backlight brightness command (SetDisplaySoftBrightness) up to 5 times.
                // Each time that the command is sent, CST checks the value after a short delay (set brightness is async, read is sync), 
                // and exits only once the value is restored. 
                while (retryBrightness < BRIGHTNESS_NUM_RETRIES)
                {
                    try
                    {
                        // Writes only when the last reading is below the restore point, so a
                        // reading already at or above it is left alone.
                        await RestoreScreenBrightness(actualScreenBrightness, restorePointBrightness);
                    }
                    catch (IpfException)
                    {
                        // Restore rejected - most likely because IPF was in connected standby - count it as an attempt and try again
                        logger.LogTrace("{0}.{1}() Restore call was rejected by IPF. May be in CS. Skipping...", nameof(BrightnessActionHandler), nameof(ExecuteRestore));
                        // After a rejection the reading is not refreshed, so the next attempt
                        // compares against the same value.
                        retryBrightness++;
                        continue;
                    }

                    actualScreenBrightness = await brightnessVerifier.GetCurrentMonitorBrightness();

                    if (actualScreenBrightness >= restorePointBrightness)
                    {
                        brightnessRestoreEventReporter.ReportBrightnessRestore(new BrightnessRestoreCompleteEvent());
                        if (retryBrightness > 0)
                        {
                            logger.LogWarning("{0}.{1}() Brightness restored after {2} attempts!", nameof(BrightnessActionHandler), nameof(ExecuteRestore), retryBrightness + 1);
                        }
                        break;
                    }

                    retryBrightness++;
                }

                // Reached both after a break and after five failed attempts. Only the failed case
                // leaves the reading below the point, and its exception goes to the log below,
                // skipping ResetRestorePoint so the point survives for a later restore.
                if (actualScreenBrightness < restorePointBrightness)
                {
                    throw new Exception("Exceeded maximum retries!");
                }

                await ResetRestorePoint();
            }
            catch (Exception wtf)
            {
                logger.LogError("{0}.{1}() Unable to restore brightness! {2}", nameof(BrightnessActionHandler), nameof(BrightnessRestoreRetryLoop), wtf);
                // With currentBrightness at 0, StepDimmer's currentBrightness > setpoint test
                // fails for any setpoint of 0 or more. No dim is applied until Dim rereads the
                // monitor, which it does only when the store is empty.
                currentBrightness = 0;
            }
        }

        /// <summary>
        /// Confirms that the monitor really reaches a dim target: up to five rounds of reading the
        /// monitor and, while it is still above the target (LessThanOrEqualTo with a 0.01
        /// tolerance), setting the target again. A failing set is logged and still counts as a
        /// round. Every exception, including cancellation from stoppingToken, is caught and logged
        /// here, so the caller carries on as if the target had been reached.
        /// </summary>
        private async Task BrightnessDimRetryLoop(float dimTarget, CancellationToken stoppingToken)
        {
            try
            {
                int retryBrightness = 0;

                while (retryBrightness < BRIGHTNESS_NUM_RETRIES)
                {
                    stoppingToken.ThrowIfCancellationRequested();

                    // It is unknown whether brightness locks will impact WoV screen brightness in S0ix so keep track of true display brightness to monitor / fix if required
                    if ((await brightnessVerifier.GetCurrentMonitorBrightness()).LessThanOrEqualTo(dimTarget, 0.01f))
                    {
                        if (retryBrightness > 0)
                        {
                            logger.LogWarning("{0}.{1}() Final dim target reached after {2} attempts!", nameof(BrightnessActionHandler), nameof(BrightnessDimRetryLoop), retryBrightness + 1);
                        }
                        break;
                    }

                    try
                    {
                        await brightnessController.SetDisplaySoftBrightness(dimTarget);
                    }
                    catch (Exception wtf)
                    {
                        logger.LogError("{0}.{1}() Unable to set display brightness! Exception: {2}", nameof(BrightnessActionHandler), nameof(BrightnessDimRetryLoop), wtf);
                    }

                    retryBrightness++;
                }

                // The counter reaches the limit only when the last set was never read back at or
                // below the target, because a successful check breaks before incrementing.
                if (retryBrightness >= BRIGHTNESS_NUM_RETRIES)
                {
                    throw new Exception("Exceeded maximum retries to reach dim target!");
                }
            }
            catch (Exception wtf)
            {
                logger.LogError("{0}.{1}() Unable to complete the dim! {2}", nameof(BrightnessActionHandler), nameof(BrightnessDimRetryLoop), wtf);
            }
        }

        /// <summary>
        /// Final step shared by Restore and the standby handler; both call it under actionLock.
        /// </summary>
        private async Task ExecuteRestore()
        {
            if (isInConnectedStandby)
            {
                logger.LogTrace("{0}.{1}() Restore called while in connected standby. Skipping...", nameof(BrightnessActionHandler), nameof(ExecuteRestore));
                return;
            }

            // Null, Infinite or outside the bounds of 0 and 1
            if (float.IsFinite(restorePointBrightness) == false || restorePointBrightness < 0.0f || restorePointBrightness > 1.0f)
            {
                logger.LogTrace("{0}.{1}() Restore called while restorePoint is invalid. Skipping...", nameof(BrightnessActionHandler), nameof(ExecuteRestore));
                return;
            }

            // Stopping DimTask before the retry loop keeps a pending dim step from lowering the
            // brightness that is being restored.
            await StopDimTask();
            await BrightnessRestoreRetryLoop();
        }

        /// <summary>
        /// Errors from Dim are logged and rethrown, so the caller sees the failure; on success the
        /// result is always true.
        /// </summary>
        public async ValueTask<bool> SendAction(DimAction actionToTake, CancellationToken stoppingToken = default)
        {
            if (actionToTake == null) { throw new ArgumentNullException(nameof(actionToTake)); }
            logger.LogTrace("{0}.{1}({2}) started.", nameof(BrightnessActionHandler), nameof(SendAction), actionToTake);

            try
            {
                await Dim(actionToTake, stoppingToken);
            }
            catch (Exception ex)
            {
                logger.LogError("{0}.{1}({2}) Exception: {3}", nameof(BrightnessActionHandler), nameof(SendAction), actionToTake, ex);
                throw;
            }

            logger.LogTrace("{0}.{1}({2}) ended.", nameof(BrightnessActionHandler), nameof(SendAction), actionToTake);

            return true;
        }

        /// <summary>
        /// Same shape as the dim overload: an exception from Restore is logged and rethrown,
        /// otherwise the result is true.
        /// </summary>
        public async ValueTask<bool> SendAction(RestoreBrightnessAction actionToTake, CancellationToken stoppingToken = default)
        {
            if (actionToTake == null) { throw new ArgumentNullException(nameof(actionToTake)); }
            logger.LogTrace("{0}.{1}({2}) started.", nameof(BrightnessActionHandler), nameof(SendAction), actionToTake);

            try
            {
                await Restore(actionToTake);
            }
            catch (Exception ex)
            {
                logger.LogError("{0}.{1}({2}) Exception: {3}", nameof(BrightnessActionHandler), nameof(SendAction), actionToTake, ex);
                throw;
            }

            logger.LogTrace("{0}.{1}({2}) ended.", nameof(BrightnessActionHandler), nameof(SendAction), actionToTake);

            return true;
        }

        /// <summary>
        /// One DimTask frame. Brightness is only lowered here: when the darkest setpoint is not
        /// below currentBrightness, nothing is written. currentBrightness is updated even when the
        /// write fails, so the next frame does not resend the same value.
        /// </summary>
        private async Task<bool> StepDimmer(long now, CancellationToken stopping)
        {
            // Get all the functions from the actionstore, identify the dimmest value,
            // check if they're all inactive at the same time, but don't change anything yet
            (var dimmestFunctionSetpoint, var allDimmingComplete) = GetDimmestSetpoint(now);

            logger.LogTrace("{0}.{1}() Dimming to {2}%.", nameof(BrightnessActionHandler), nameof(StepDimmer), ToPercentage(dimmestFunctionSetpoint));

            // This is the bit where the brightness actually changes
            if (currentBrightness > dimmestFunctionSetpoint)
            {
                // Bail out as early as possible if cancellation is requested
                stopping.ThrowIfCancellationRequested();

                try
                {
                    await brightnessController.SetDisplaySoftBrightness(dimmestFunctionSetpoint);
                }
                catch (Exception wtf)
                {
                    logger.LogError("{0}.{1}() Unable to set display brightness! Exception: {2}", nameof(BrightnessActionHandler), nameof(StepDimmer), wtf);
                }

                currentBrightness = dimmestFunctionSetpoint;
            }

            // Check if any individual functions have completed first/have something left to do.
            // If a client sends two dims with the same target but different conditions (eg. pixel rate and dim time) then the first one
            // would finish and the second one would instantly complete odds are, which can affect testing.
            foreach (BrightnessActionHandler.DimmingFunction dimmer in actionStore.GetSnapshot())
            {
                if (dimmer.Complete == false &&
                    currentBrightness.LessThanOrEqualTo(dimmer.TargetBrightness, 0.01f))
                {
                    // The confirmation loop runs before the dimmer is marked complete and
                    // reported, and its monitor reads can delay the next frame.
                    await BrightnessDimRetryLoop(dimmer.TargetBrightness, stopping);
                    dimmer.Complete = true;
                    brightnessEventReporter.ReportDimComplete(new DimCompleteEvent(dimmer.Action.SourceFeatureType, dimmer.TargetBrightness));
                }
            }

            return allDimmingComplete;
        }

        /// <summary>
        /// Example: currentBrightness 0.8, A (profile now 0.6, target 0.4) and B (profile 0.7,
        /// target 0.7). The minimum becomes 0.6, which is above A's target, so the result is (0.6,
        /// false). An empty store gives (currentBrightness, true), which ends DimTask on its first
        /// frame.
        /// </summary>
        private Tuple<float, bool> GetDimmestSetpoint(long now)
        {
            var dimmestFunctionSetpoint = currentBrightness;
            var allDimmingComplete = true;

            foreach (BrightnessActionHandler.DimmingFunction dimmer in actionStore.GetSnapshot())
            {
                var dimSetpoint = dimmer.DimmingProfile(now);

                // Find the darkest value, which might be the brightness target
                if (dimSetpoint < dimmestFunctionSetpoint)
                {
                    dimmestFunctionSetpoint = dimSetpoint;
                }

                // If any functions areNOT complete, then we still need to come back after the delay to finish
                // applying the final dimming steps, and can't exit the task entirely.
                if (dimmestFunctionSetpoint > dimmer.TargetBrightness)
                {
                    allDimmingComplete = false;
                }
            }

            return new Tuple<float, bool>(dimmestFunctionSetpoint, allDimmingComplete);
        }

        /// <summary>
        /// Runs on the thread pool until every function has reached its target or the token is
        /// cancelled. Any exception ends the loop and is only logged, so a failure here stops
        /// dimming without reaching the caller of Dim.
        /// </summary>
        private async Task DimTask(CancellationToken stopping)
        {
            logger.LogTrace("{0}.{1}() DimTask started.", nameof(BrightnessActionHandler), nameof(DimTask));

            try
            {
                while (!stopping.IsCancellationRequested)
                {
                    // Evaluate the brightness-over-time function for each active dim action every frame
                    bool allDimmingComplete = await StepDimmer(clock.UtcNow.Ticks, stopping);

                    // If we're done regardless of the actions in the list, break out and end the task
                    if (allDimmingComplete)
                    {
                        break;
                    }

                    // Wait for one STEP_MS cycle before checking again
                    await clock.Delay(STEP_MS, stopping);
                }

                logger.LogTrace("{0}.{1}() DimTask ended.", nameof(BrightnessActionHandler), nameof(DimTask));
            }
            catch (OperationCanceledException)
            {
                logger.LogTrace("{0}.{1}() DimTask canceled.", nameof(BrightnessActionHandler), nameof(DimTask));
            }
            catch (Exception wtf)
            {
                logger.LogWarning("{0}.{1}() DimTask ended due to {2}.", nameof(BrightnessActionHandler), nameof(DimTask), wtf);
            }
        }

        /// <summary>
        /// Holds the lock for the whole setup, then starts a fresh DimTask and returns without
        /// waiting for the dimming to finish.
        /// </summary>
        private async Task Dim(DimAction dimAction, CancellationToken stoppingToken)
        {
            await actionLock.WaitAsync(stoppingToken);

            try
            {
                // Check whether we have any captures in the actionstore and fetch the restore point if it's the first capture.
                // Put it here to avoid doing blocking actions between aquiring the actionlock and firing off the task - 
                // stop blocking as soon as we release the lock, eventually.
                if (actionStore.Count == 0)
                {
                    // Only the first request of a dimming session captures the starting brightness
                    // and the restore point; later requests reuse them, so all targets scale from
                    // the same point.
                    currentBrightness = await brightnessVerifier.GetCurrentMonitorBrightness();

                    // Get restore point from data vault
                    try
                    {
                        // Note - CST data store brightness is saved as an integer scaled by 10000
                        var result = await dataVaultReadHandler.SendQuery(new ExternalStoreQuery(typeof(BrightnessActionHandler), WelnobexDataVault.DvNamespace.WELNOBEX, WelnobexDataVault.DvKey.RestorePointBrightness, clock));
                        // Example: a stored 7500 gives 0.75. If the read throws IpfException, the
                        // previous value, possibly float.MaxValue, stays; any other exception
                        // leaves Dim and is rethrown by SendAction.
                        restorePointBrightness = Convert.ToSingle(result) / 10000;
                    }
                    catch (IpfException wtf)
                    {
                        logger.LogTrace("{0}.{1}() Unable to get restore point for brightness. IPF Error: {2}", nameof(BrightnessActionHandler), nameof(Restore), wtf.Code);
                    }

                    // If we don't have a restore point for dim to NEW brightness after restore, store restore point. 
                    // For dimming to a higher brightness than current brightness, create a restore point of the higher brightness to return to current brightness as this is the optimal minimal interruption
                    if ((restorePointBrightness < 0 || restorePointBrightness > 1) || restorePointBrightness < currentBrightness)
                    {
                        restorePointBrightness = currentBrightness;

                        // Convert.ToUInt32 rounds the scaled value to the nearest integer; a false
                        // result is only logged, and dimming goes on with the in-memory point.
                        var dataVaultResult = await dataVaultWriteHandler.SendAction(new WriteExternalStoreVariableAction(typeof(BrightnessActionHandler), WelnobexDataVault.DvNamespace.WELNOBEX, WelnobexDataVault.DvKey.RestorePointBrightness, Convert.ToUInt32(restorePointBrightness * 10000), true), stoppingToken);

                        if (dataVaultResult == false)
                        {
                            logger.LogError("{0}.{1}() Unable to save restore point.", nameof(BrightnessActionHandler), nameof(Dim));
                        }
                    }
                }

                // Use restore point as the comparison point for the dim target. This way, later actions should always dim by the same relative 
                // amount from the initial brightness, in the event that the display brightness changes during the dimming process (eg. light sensor)
                var dimTarget = restorePointBrightness * dimAction.TargetBrightness;
                logger.LogTrace("{0}.{1}() Starting to dim from current brightness ({2}%) to {3}% ({4}% of restore point) over the course of the target duration. Will restore to {5}% eventually.", nameof(BrightnessActionHandler), nameof(Dim), ToPercentage(currentBrightness), ToPercentage(dimTarget), ToPercentage(dimAction.TargetBrightness), ToPercentage(restorePointBrightness));

                // Copied into a local so the profile keeps the brightness at the moment of this
                // request, whereas restorePointBrightness is read from the field each time the
                // profile runs.
                var startBrightness = currentBrightness;

                // The profile treats now minus CreatedStamp as ticks and converts it to whole
                // milliseconds (25,000,000 ticks gives 2500), then asks the action for its
                // brightness at that elapsed time. checked makes an out-of-range value throw
                // instead of wrapping.
                actionStore.Add(new DimmingFunction((long now) => { return dimAction.GetBrightness(startBrightness, restorePointBrightness, checked((long)TimeSpan.FromTicks(now - dimAction.CreatedStamp).TotalMilliseconds)); }, dimTarget, dimAction));

                // The old task is stopped and its source disposed before the new source is made.
                // The new source is linked to the caller's token, so cancelling that token later
                // also stops this DimTask. If the token is already cancelled, Task.Run never
                // starts the loop, and StopDimTask later only traces the cancellation.
                await StopDimTask();
                dimmingStoppedTokenSource.Dispose();
                dimmingStoppedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                dimTask = Task.Run(() => DimTask(dimmingStoppedTokenSource.Token), dimmingStoppedTokenSource.Token);
            }
            finally
            {
                actionLock.Release();
            }
        }

        /// <summary>
        /// Returns how many requests from other features remain; the event is sent only when this
        /// feature actually had requests stored.
        /// </summary>
        private long RemoveFeatureDimRequests(Type featureType)
        {
            (bool dimRequestsRemoved, long dimRequestsRemaining) = actionStore.RemoveAllFeatureActionsFromList(featureType);

            if (dimRequestsRemoved == true)
            {
                // Send event as the feature has given up dimming so is no longer involved in delaying restore
                brightnessEventReporter.ReportBrightnessRestore(new BrightnessRestoreEvent(featureType));
            }

            return dimRequestsRemaining;
        }

        private async Task Restore(RestoreBrightnessAction restoreAction)
        {
            // The wait has no token, so a restore always waits for a running Dim or standby
            // handler to finish.
            await actionLock.WaitAsync();

            try
            {
                logger.LogTrace("{0}.{1}() Cancelling all dim requests for {2}", nameof(BrightnessActionHandler), nameof(Restore), restoreAction.SourceFeatureType);
                var outstandingDimRequests = RemoveFeatureDimRequests(restoreAction.SourceFeatureType);

                // With other requests left, DimTask keeps running on them. Because StepDimmer
                // never raises brightness, removing the darkest request does not brighten the
                // screen until the last one is gone.
                if (outstandingDimRequests > 0)
                {
                    logger.LogTrace("{0}.{1}() Dim request(s) from other features are active - not doing a hard restore.", nameof(BrightnessActionHandler), nameof(Restore));
                    return;
                }

                try
                {
                    // Reading the persisted point here picks up one saved by an earlier run; on
                    // any failure the field keeps its last value.
                    var result = await dataVaultReadHandler.SendQuery(new ExternalStoreQuery(typeof(BrightnessActionHandler), WelnobexDataVault.DvNamespace.WELNOBEX, WelnobexDataVault.DvKey.RestorePointBrightness, clock));
                    restorePointBrightness = Convert.ToSingle(result) / 10000;
                }
                catch (IpfException wtf)
                {
                    logger.LogTrace("{0}.{1}() Unable to get restore point for brightness. Falling back to cached value if present. IPF Error: {2}", nameof(BrightnessActionHandler), nameof(Restore), wtf.Code);
                }
                catch (Exception wtf)
                {
                    logger.LogTrace("{0}.{1}() Unable to get restore point for brightness. Falling back to cached value if present. Error: {2}", nameof(BrightnessActionHandler), nameof(Restore), wtf);
                }

                await ExecuteRestore();
            }
            finally
            {
                actionLock.Release();
            }
        }

        /// <summary>
        /// Example: a reading of 0.5 with point 0.8 sets 0.8; a reading of 0.9 sets nothing and
        /// records 0.9 as currentBrightness. Controller exceptions go to the caller, and the retry
        /// loop counts IpfException as an attempt.
        /// </summary>
        public async Task RestoreScreenBrightness(float actualScreenBrightness, float restorePoint)
        {
            if (actualScreenBrightness < restorePoint)
            {
                await brightnessController.SetDisplaySoftBrightness(restorePoint);
                currentBrightness = restorePoint;
                logger.LogTrace("{0}.{1}() Restoring brightness to {2}%", nameof(BrightnessActionHandler), nameof(RestoreScreenBrightness), ToPercentage(restorePoint));
            }
            else
            {
                // Only restore user brightness settings
                // WoV can trigger dimming restore after a session is lost due to an old brightness setting
                currentBrightness = actualScreenBrightness;
                logger.LogTrace("{0}.{1}() Screen brightness was adjusted above the saved restore point - don't need to take action.", nameof(BrightnessActionHandler), nameof(RestoreScreenBrightness));
            }
        }

        /// <summary>
        /// Takes no actionLock, does not stop DimTask and does not restore brightness; the store's
        /// own lock guards the removal. The screen stays at the level it reached until a restore
        /// runs. With the store emptied, DimTask finds every function done and ends on its next
        /// frame.
        /// </summary>
        public ValueTask<bool> CancelAction(DimAction actionToCancel, CancellationToken stoppingToken = default)
        {
            logger.LogTrace("{0}.{1}() started.", nameof(BrightnessActionHandler), nameof(CancelAction));

            bool removedActions = actionStore.RemoveActionFromList(actionToCancel);

            logger.LogTrace("{0}.{1}() finished. Was action cancelled: {2}", nameof(BrightnessActionHandler), nameof(CancelAction), removedActions);

            return ValueTask.FromResult(removedActions);
        }

        /// <summary>
        /// Rounds up to hundredths of a percent, then drops them by integer division: 0.12345
        /// becomes 1235, then 12.
        /// </summary>
        private static int ToPercentage(float inputValue)
        {
            return Convert.ToInt32(Math.Ceiling(inputValue * 10000)) / 100;
        }

        /// <summary>
        /// Every caller holds actionLock, and DimTask never takes that lock, so awaiting the task
        /// here cannot wait on the caller. Exceptions from the task are only traced.
        /// </summary>
        private async Task StopDimTask()
        {
            // Cancel any operation that the active dimming tasks may be running now before waiting for the task to come to a stop
            dimmingStoppedTokenSource.Cancel();

            try
            {
                await dimTask;
            }
            catch (Exception wtf)
            {
                logger.LogTrace("{0}.{1}() Exception when awaiting DimTask: {2}", nameof(BrightnessActionHandler), nameof(StopDimTask), wtf);
            }
        }

        /// <summary>
        /// One stored dim request: a profile mapping clock ticks to a brightness, the absolute
        /// target (restore point times the action's fraction) and the source action. Complete is
        /// set once StepDimmer has confirmed and reported the target.
        /// </summary>
        internal class DimmingFunction
        {
            public readonly Func<long, float> DimmingProfile;
            public readonly float TargetBrightness;
            public readonly DimAction Action;
            public bool Complete { get; set; }

            public DimmingFunction(Func<long, float> dimmingProfile, float targetBrightness, DimAction action)
            {
                this.DimmingProfile = dimmingProfile ?? throw new ArgumentNullException(nameof(dimmingProfile));
                this.TargetBrightness = targetBrightness;
                this.Action = action ?? throw new ArgumentNullException(nameof(action));
            }
        }

        /// <summary>
        /// A list guarded by a plain lock. Callers that await while iterating take a copy from
        /// GetSnapshot, since await is not allowed inside a lock block.
        /// </summary>
        internal class BrightnessActionStore
        {
            private readonly ILogger<BrightnessActionHandler.BrightnessActionStore> logger;
            private readonly List<DimmingFunction> dimmingFunctions = new List<DimmingFunction>();
            private readonly object dimmingFunctionsLock = new object();

            public BrightnessActionStore(ILogger<BrightnessActionHandler.BrightnessActionStore> logger)
            {
                this.logger = logger;
            }

            public int Count
            {
                get
                {
                    lock (dimmingFunctionsLock)
                    {
                        return dimmingFunctions.Count;
                    }
                }
            }

            public IEnumerable<DimmingFunction> GetSnapshot()
            {
                lock (dimmingFunctionsLock)
                {
                    return dimmingFunctions.ToList();
                }
            }

            public void Add(DimmingFunction newFunction)
            {
                lock (dimmingFunctionsLock)
                {
                    dimmingFunctions.Add(newFunction);
                }
            }

            /// <summary>
            /// Removes every request whose action's SourceFeatureType equals featureType and marks
            /// each of those actions Cancelled. Stepping the index back after RemoveAt keeps
            /// adjacent matches from being skipped. Returns whether anything was removed and how
            /// many requests remain, counted under the same lock.
            /// </summary>
            public (bool, long) RemoveAllFeatureActionsFromList(Type featureType)
            {
                logger?.LogTrace("{0}.{1}({2}) started.", nameof(BrightnessActionStore), nameof(RemoveAllFeatureActionsFromList), featureType);

                bool actionsRemoved = false;
                int actionsInList;

                // Ensure no other thread is dimming while we remove entries from the collection
                lock (dimmingFunctionsLock)
                {
                    for (int i = 0; i < dimmingFunctions.Count; i++)
                    {
                        if (featureType == dimmingFunctions[i].Action.SourceFeatureType)
                        {
                            actionsRemoved = true;

                            dimmingFunctions[i].Action.Cancelled = true;
                            dimmingFunctions.RemoveAt(i);
                            i--;
                        }
                    }

                    actionsInList = dimmingFunctions.Count;
                }

                logger?.LogTrace("{0}.{1}({2}) finished. {3} actions remain.", nameof(BrightnessActionStore), nameof(RemoveAllFeatureActionsFromList), featureType, actionsInList);

                return (actionsRemoved, Convert.ToInt64(actionsInList));
            }

            /// <summary>
            /// Same removal for one action compared with ==, marking it Cancelled and returning
            /// whether it was found.
            /// </summary>
            public bool RemoveActionFromList(DimAction actionToCancel)
            {
                lock (dimmingFunctionsLock)
                {
                    var actionsRemoved = false;

                    // Check whether we need to clean up any already-captured dim requests
                    for (var i = 0; i < dimmingFunctions.Count; i++)
                    {
                        if (dimmingFunctions[i].Action == actionToCancel)
                        {
                            logger?.LogTrace("{0}.{1}() Cancelling dim action {2}", nameof(BrightnessActionStore), nameof(RemoveActionFromList), actionToCancel);

                            actionToCancel.Cancelled = true;
                            dimmingFunctions.RemoveAt(i);
                            i--;
                            actionsRemoved = true;
                        }
                    }

                    return actionsRemoved;
                }
            }

            public void Clear()
            {
                lock (dimmingFunctionsLock)
                {
                    dimmingFunctions.Clear();
                }
            }
        }
    }
}
