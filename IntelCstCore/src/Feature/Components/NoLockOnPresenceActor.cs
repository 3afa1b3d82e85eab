/*
 * Keeps the OS auto-lock disabled while a user is present, and restores it once HID input has been
 * idle for a fail-safe timeout, on error, or on stop. StartNoLockOnPresence runs a background task
 * that sets the wanted flag and launches an assertion loop, which retries the disable until a
 * DisplayRequired true event confirms it. The same task then waits out the idle timeout and
 * re-enables auto-lock in its cleanup. ExecuteAsync keeps a DisplayRequired handler registered,
 * and that handler restarts the assertion loop when the state drops to false. featureTaskLock
 * serializes start and stop; osLockHandlerLock orders the wanted flag against every auto-lock
 * change.
 */
using Intel.Cst.Core.Action;
using Intel.Cst.Core.ActionHandler;
using Intel.Cst.Core.EventSource;
using Intel.Cst.Core.Query;
using Intel.Cst.Core.QueryHandler;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Feature.Components;

internal class NoLockOnPresenceActor : BackgroundService, INoLockOnPresenceActor
{
    private readonly ILogger<NoLockOnPresenceActor> logger;

    private readonly IClock clock;
    private readonly IEventSource<DisplayRequiredEvent> displayRequiredEventSource;
    private readonly IActionHandler<SetOsAutoLockAction> setOsAutoLockActionHandler;
    private readonly IDataQueryHandler<LastHidInputTimeQuery, uint> lastHidInputTimeQueryHandler;

    /// <summary>
    /// Serializes StartNoLockOnPresence and StopNoLockOnPresence, so a start cannot replace
    /// timerToken or backgroundTask while a stop is cancelling and awaiting them.
    /// </summary>
    private readonly SemaphoreSlim featureTaskLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Guards wantOsAutoLockDisabled, the start of the assertion task and each auto-lock action.
    /// This stops the assertion loop from disabling auto-lock after the main task has cleared the
    /// flag and re-enabled it.
    /// </summary>
    private readonly SemaphoreSlim osLockHandlerLock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Both start as completed tasks, so StopNoLockOnPresence can await them and
    /// StartAssertDisplayRequiredThread sees recoveryTask as finished before anything has run.
    /// </summary>
    private Task backgroundTask = Task.CompletedTask;
    private Task recoveryTask = Task.CompletedTask;

    private readonly IClockDelay failSafeTimer;
    private bool wantOsAutoLockDisabled; //access within the DisplayRequired handler thread
    /// <summary>
    /// Last value reported by a DisplayRequired event. HandleDisplayRequired writes it, and the
    /// assertion loop polls it as confirmation that disabling auto-lock took effect.
    /// </summary>
    private bool displayRequired;
    /// <summary>
    /// A cancelled source means no background task is running; each start replaces it with one
    /// linked to the caller's stopping token.
    /// </summary>
    private CancellationTokenSource timerToken;

    /// <summary>
    /// The assertion loop waits this many milliseconds for confirmation before retrying, checking
    /// at the interval below: a retry comes after 20 checks of 1 s each with no confirmation.
    /// </summary>
    private const int RECOVERY_TIMER = 20_000;
    private const int DISPLAY_CHECK_INTERVAL = 1_000;

    public NoLockOnPresenceActor(
        ILogger<NoLockOnPresenceActor> logger,
        IClock clock,
        IEventSource<DisplayRequiredEvent> displayRequiredEventSource,
        IActionHandler<SetOsAutoLockAction> setOsAutoLockActionHandler,
        IDataQueryHandler<LastHidInputTimeQuery, uint> lastHidInputTimeQueryHandler,
        IClockDelayFactory clockDelayFactory
    )
    {
        this.logger = logger;
        this.clock = clock;
        this.displayRequiredEventSource = displayRequiredEventSource;
        this.setOsAutoLockActionHandler = setOsAutoLockActionHandler;
        this.lastHidInputTimeQueryHandler = lastHidInputTimeQueryHandler;

        failSafeTimer = clockDelayFactory.CreateClockDelay("NoLockOnPresenceFeature", "FailSafeTimer");
        // Created already cancelled so the first StartNoLockOnPresence treats the actor as idle.
        timerToken = new CancellationTokenSource();
        timerToken.Cancel();
    }

    /// <summary>
    /// Reports the wanted state, not a confirmed OS setting: true from the start of the background
    /// task until its cleanup.
    /// </summary>
    public bool OsAutoLockDisabled { get { return wantOsAutoLockDisabled; } }

    public async Task StartNoLockOnPresence(NoLockOnPresenceFeature.Options options, CancellationToken stoppingToken)
    {
        await featureTaskLock.WaitAsync(stoppingToken);
        try
        {
            // An uncancelled token means a task is running; cleanup in WrappedNoLockOnPresenceTask
            // cancels it so the next start can proceed.
            if (!timerToken.IsCancellationRequested)
            {
                logger.LogTrace($"{nameof(NoLockOnPresenceActor)}.{nameof(StartNoLockOnPresence)}() skipping; " +
                    "task already running.");
                return;
            }

            logger.LogTrace($"{nameof(NoLockOnPresenceActor)}.{nameof(StartNoLockOnPresence)}() starting.");

            timerToken.Dispose();
            timerToken = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);

            backgroundTask = Task.Run(async () =>
            {
                await WrappedNoLockOnPresenceTask(options, timerToken.Token);
            }, timerToken.Token);
        }
        finally
        {
            featureTaskLock.Release();
        }
    }

    public async Task StopNoLockOnPresence()
    {
        await featureTaskLock.WaitAsync();
        try
        {
            logger.LogTrace($"{nameof(NoLockOnPresenceActor)}.{nameof(StopNoLockOnPresence)}() stop requested.");
            // Cancelling ends the fail-safe delay and the assertion loop. The background task's
            // cleanup re-enables auto-lock before the await on backgroundTask completes.
            timerToken.Cancel();
            try { await backgroundTask; } catch (OperationCanceledException) { }
            try { await recoveryTask; } catch (OperationCanceledException) { }
        }
        finally
        {
            featureTaskLock.Release();
        }
    }

    /// <summary>
    /// The thread that manages NLoP behavior separate from the display required event handler.
    /// Most important for the handler to not deadlock the calling thread. 
    /// </summary>
    /// <param name="options"></param>
    /// <param name="stoppingToken"></param>
    /// <returns></returns>
    private async Task WrappedNoLockOnPresenceTask(NoLockOnPresenceFeature.Options options, CancellationToken stoppingToken)
    {
        try
        {
            await NoLockOnPresenceTask(options, stoppingToken);
        }
        catch (Exception ex)
        {
            logger.LogError($"{nameof(NoLockOnPresenceActor)}.{nameof(NoLockOnPresenceTask)}() halted due to {ex}.");
        }
        finally
        {
            // Returns the actor to the idle state for the next StartNoLockOnPresence, and also
            // ends the assertion loop, whose token comes from the same source.
            timerToken.Cancel();
        }
    }


    /// <summary>
    /// This task will trigger a failsafe timer that restores OS Auto-Lock if no input is detected
    /// for the terminal timeout.
    /// During this time, it will periodically check if the OS Display Required value has been
    /// disabled by some other process - this is likely to happen with the OS auto-lock setting
    /// but typically isn't if the DisplayRequired state is changed (as listed in the spec).
    /// </summary>
    /// <param name="options"></param>
    /// <param name="stoppingToken"></param>
    private async Task NoLockOnPresenceTask(NoLockOnPresenceFeature.Options options, CancellationToken stoppingToken)
    {
        try
        {
            // Setting the flag and starting the assertion task under the lock orders them against
            // the cleanup in the finally block.
            await osLockHandlerLock.WaitAsync(stoppingToken);
            try
            {
                wantOsAutoLockDisabled = true;
                // The assertion task's first WaitAsync on this same lock stays pending until the
                // Release below, so starting it here does not block.
                StartAssertDisplayRequiredThread();
            }
            finally
            {
                osLockHandlerLock.Release();
            }

            // Returns once HID input has been idle for the fail-safe timeout; cancellation throws
            // instead.
            await RunFailSafeTimer(options, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            logger.LogTrace($"{nameof(NoLockOnPresenceActor)}.{nameof(WrappedNoLockOnPresenceTask)}() cancelled.");
        }
        finally
        {
            // Uses CancellationToken.None because stoppingToken may already be cancelled, and
            // auto-lock still has to be restored.
            await osLockHandlerLock.WaitAsync(CancellationToken.None);
            try
            {
                // Clearing the flag first makes any pending assertion iteration exit instead of
                // disabling auto-lock again.
                wantOsAutoLockDisabled = false;
                await EnableOsAutoLock();
            }
            finally
            {
                osLockHandlerLock.Release();
            }
        }
    }

    private async Task<bool> DisableOsAutoLock()
    {
        bool succeeded = false;
        try
        {
            logger.LogTrace($"{nameof(NoLockOnPresenceActor)}.{nameof(DisableOsAutoLock)}() Disabling OS auto-lock!");
            await setOsAutoLockActionHandler.SendAction(new SetOsAutoLockAction(typeof(NoLockOnPresenceActor), false, clock));
            succeeded = true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{ClassName}.{MethodName}() Error while disabling OS auto-lock: {Exception}",
                nameof(NoLockOnPresenceActor), nameof(DisableOsAutoLock), ex);
        }
        // False keeps the assertion loop going: it waits out RECOVERY_TIMER and then retries the
        // disable.
        return succeeded;
    }

    private async Task EnableOsAutoLock()
    {
        try
        {
            logger.LogTrace($"{nameof(NoLockOnPresenceActor)}.{nameof(EnableOsAutoLock)}() Enabling OS auto-lock!");
            await setOsAutoLockActionHandler.SendAction(new SetOsAutoLockAction(typeof(NoLockOnPresenceActor), true, clock));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{ClassName}.{MethodName}() Error while enabling OS auto-lock: {Exception}",
                nameof(NoLockOnPresenceActor), nameof(EnableOsAutoLock), ex);
        }
    }

    private async ValueTask<int> GetLastHidInputTime()
    {
        int result;
        try
        {
            var seconds = await lastHidInputTimeQueryHandler.SendQuery(new LastHidInputTimeQuery(typeof(NoLockOnPresenceActor), clock));
            logger.LogTrace($"{nameof(NoLockOnPresenceActor)}.{nameof(GetLastHidInputTime)}() " +
                $"last HID input was {seconds}s ago");
            // Converts seconds to milliseconds; for example, 15 s gives 15000. A product above
            // Int32.MaxValue makes Convert.ToInt32 throw OverflowException, which the catch below
            // handles.
            result = Convert.ToInt32(seconds * 1000ul);
        }
        catch (Exception ex)
        {
            logger.LogError($"{nameof(NoLockOnPresenceActor)}.{nameof(GetLastHidInputTime)}() " +
                $"Error obtaining Last HID input time due to {ex}.");
            // A failed query counts as unlimited idle time, which ends the fail-safe loop, so
            // auto-lock is restored rather than kept disabled.
            result = Int32.MaxValue;
        }
        return result;
    }

    private async Task RunFailSafeTimer(NoLockOnPresenceFeature.Options options, CancellationToken stoppingToken)
    {
        int userPreferredFailSafeTimeout = options.FailSafeTimeout;

        int deltaTime = 0;
        // deltaTime is the idle time in ms measured after each wait, and the next wait covers only
        // the remainder. Example: with a 60000 timeout and input 15 s before the first wait ends,
        // deltaTime is 15000 and the second wait is 45000. With no input during that wait, the
        // query yields about 60000 and the loop exits.
        while (deltaTime < userPreferredFailSafeTimeout)
        {
            logger.LogTrace($"{nameof(NoLockOnPresenceActor)}.{nameof(RunFailSafeTimer)}() " +
                $"Failsafe timer starting for {userPreferredFailSafeTimeout - deltaTime}ms.");
            await failSafeTimer.Delay(userPreferredFailSafeTimeout - deltaTime, stoppingToken);
            logger.LogTrace($"{nameof(NoLockOnPresenceActor)}.{nameof(RunFailSafeTimer)}() Failsafe timer ended.");
            deltaTime = await GetLastHidInputTime();
        }
    }

    private async Task AssertDisplayRequiredThread(CancellationToken stoppingToken)
    {
        try
        {
            bool displayRequestSucceeded = false;
            // Repeats until a DisplayRequired true event has arrived and the last disable
            // succeeded, or until the token is cancelled.
            while (!(displayRequired && displayRequestSucceeded) && !stoppingToken.IsCancellationRequested)
            {
                await osLockHandlerLock.WaitAsync(stoppingToken);
                try
                {
                    // The main task has already run its cleanup, so disabling auto-lock again
                    // would undo the restore.
                    if (!wantOsAutoLockDisabled)
                    {
                        logger.LogTrace($"{nameof(NoLockOnPresenceActor)}.{nameof(AssertDisplayRequiredThread)}() " +
                            "Ending assertion thread, no longer necessary.");

                        return;
                    }
                    displayRequestSucceeded = await DisableOsAutoLock();
                }
                catch (Exception)
                {
                    displayRequestSucceeded = false;
                }
                finally
                {
                    osLockHandlerLock.Release();
                }

                // Polls every DISPLAY_CHECK_INTERVAL for up to RECOVERY_TIMER; if no confirmation
                // arrives in that window, the outer loop tries the disable again.
                var startTime = clock.UtcNow;
                while (!(displayRequired && displayRequestSucceeded) &&
                    (clock.UtcNow - startTime).TotalMilliseconds < RECOVERY_TIMER)
                {
                    await clock.Delay(DISPLAY_CHECK_INTERVAL, stoppingToken);
                }
            }
        }
        catch (OperationCanceledException) { }

        if (displayRequired)
        {
            logger.LogTrace($"{nameof(NoLockOnPresenceActor)}.{nameof(AssertDisplayRequiredThread)}() " +
                "Display Required assertion complete.");
        }
        else
        {
            logger.LogTrace($"{nameof(NoLockOnPresenceActor)}.{nameof(AssertDisplayRequiredThread)}() " +
                "Ending assertion thread, cancelled.");
        }
    }

    private void StartAssertDisplayRequiredThread(bool triggeredByRecovery = false)
    {
        // Only one assertion task runs at a time, and none starts once the flag is cleared. The
        // task is stored in recoveryTask so StopNoLockOnPresence can await it.
        if (wantOsAutoLockDisabled && recoveryTask.IsCompleted)
        {
            // Uses the current timerToken, so stopping the background task also stops this loop.
            recoveryTask = AssertDisplayRequiredThread(timerToken.Token);
            if (triggeredByRecovery)
            {
                logger.LogWarning($"{nameof(NoLockOnPresenceActor)}.{nameof(HandleDisplayRequired)}() " +
                "Something outside of CST cancelled NLoP display request - re-enabling!");
            }
        }
        else if (!recoveryTask.IsCompleted)
        {
            logger.LogTrace($"{nameof(NoLockOnPresenceActor)}.{nameof(StartAssertDisplayRequiredThread)}() " +
            "Display required thread already running, not starting again.");
        }
    }

    /// <summary>
    /// The thread that reacts to Display Required state changes.
    /// Originally was meant to be interrupt-only to react to undesired changes but we seem
    /// to need to constantly re-assert the state to prevent OS power loss.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="displayRequiredEvent"></param>
    /// <returns></returns>
    private async void HandleDisplayRequired(Object? sender, DisplayRequiredEvent? displayRequiredEvent)
    {
        // Ignores null events and repeats of the current value, so only transitions are handled.
        if (displayRequiredEvent == null || displayRequiredEvent.required == displayRequired) { return; }
        // Stored first, so a true value is visible at once to the assertion loop's polling.
        this.displayRequired = displayRequiredEvent.required;

        // A change to true needs nothing beyond the field update. A drop to false restarts the
        // assertion loop, which does nothing if auto-lock is not wanted off or a loop is already
        // running.
        if (!displayRequiredEvent.required)
        {
            logger.LogTrace($"{nameof(NoLockOnPresenceActor)}.{nameof(HandleDisplayRequired)}" +
                $"({displayRequiredEvent.required}) started...");
            // This handler is async void, so the catch below is the only place exceptions from the
            // restart get reported.
            await osLockHandlerLock.WaitAsync();
            try
            {
                StartAssertDisplayRequiredThread(true);
            }
            catch (Exception e)
            {
                logger.LogError($"{nameof(NoLockOnPresenceActor)}.{nameof(HandleDisplayRequired)}" +
                    $"({displayRequiredEvent}) Error handling display required change! {e}");
            }
            finally
            {
                osLockHandlerLock.Release();
            }
        }
    }

    /// <summary>
    /// Main thread. Typically running forever and not doing anything.
    /// The most relevant bit is registering the Display Required handler.
    /// </summary>
    /// <param name="stoppingToken"></param>
    /// <returns></returns>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogTrace($"{nameof(NoLockOnPresenceActor)}.{nameof(ExecuteAsync)}() started.");
        try
        {
            try
            {
                // The handler stays registered for the host service's lifetime, whether or not the
                // feature is started or stopped.
                await displayRequiredEventSource.RegisterEventHandler(HandleDisplayRequired);
                logger.LogTrace($"{nameof(NoLockOnPresenceActor)}.{nameof(ExecuteAsync)}() initialization complete.");

                await stoppingToken;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                logger.LogError($"{nameof(NoLockOnPresenceActor)}.{nameof(ExecuteAsync)}() " +
                    $"Error registering for display required events! {ex}");
            }
        }
        finally
        {
            // Runs even when registration failed, so the handler is removed on every exit path.
            await displayRequiredEventSource.UnregisterEventHandler(HandleDisplayRequired);
            logger.LogTrace($"{nameof(NoLockOnPresenceActor)}.{nameof(ExecuteAsync)}() stopped.");
        }
    }
}
