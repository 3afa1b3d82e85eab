/*
 * Turns session state changes into a locked/unlocked flag and publishes it as a SessionLockEvent.
 * While the base class has callbacks registered, HandleLockChange is subscribed to the injected
 * session state source. Each change takes eventUpdateLock, sets sessionLocked for lock and unlock
 * reasons, and sends the new value. All other reasons are ignored. GetCurrentStatus returns the
 * cached flag.
 */
using Intel.Cst.Core.Bus;
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;

namespace Intel.Cst.Core.EventSource.Composite;

/// <summary>
/// Monitors for session change event and transform it to session lock event
/// </summary>
internal class SessionLockEventSource : BaseEventSource<SessionLockEvent>
{
    private readonly IEventSource<SessionStateChangeEvent> sessionStateChangeEventSource;

    // Held while |sessionLocked| is updated and the resulting event is sent.
    private readonly SemaphoreSlim    eventUpdateLock;
    /// <summary>
    /// Starts false, so GetCurrentStatus reports unlocked until the first SessionLock reason
    /// arrives.
    /// </summary>
    private          bool             sessionLocked = false;

    /// <summary>
    /// Default constructor that sets the logger and initializes the EventHandler
    /// </summary>
    /// <param name="loggerFactory"></param>
    public SessionLockEventSource(ILoggerFactory                        loggerFactory,
                                  IEventSource<SessionStateChangeEvent> sessionStateChangeEventSource) :
        base(loggerFactory)
    {
        this.sessionStateChangeEventSource = sessionStateChangeEventSource;

        eventUpdateLock = new SemaphoreSlim(1, 1);
    }

    /// <inheritdoc />
    public Task<SessionLockEvent> GetCurrentStatus(CancellationToken stoppingToken = default)
    {
        // Reads the cached flag without waiting on eventUpdateLock and without querying the
        // session source.
        return Task.FromResult(new SessionLockEvent(sessionLocked));
    }

    /// <inheritdoc />
    protected override Func<CancellationToken, Task<SessionLockEvent>> CurrentStatusLambda => GetCurrentStatus;

    protected override async Task RegisterCallbacks(CallbackContainer newCallbackContainer)
    {
        await sessionStateChangeEventSource.RegisterEventHandler(HandleLockChange);
    }

    protected override void ReleaseCallbacks()
    {
        // ReleaseCallbacks is synchronous, so the unregister task is discarded rather than
        // awaited, and any fault is handed to ReportTaskFault.
        _ = sessionStateChangeEventSource.UnregisterEventHandler(HandleLockChange).ReportTaskFault(logger, nameof(SessionLockEventSource) + ".ReleaseCallbacks()", "Unregistering session state change event failed!");
    }

    /// <summary>
    /// handle for session lock and unlock event and update lock status
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void HandleLockChange(object? sender, SessionStateChangeEvent e)
    {
        logger.LogTrace($"{nameof(SessionLockEventSource)}.{nameof(HandleLockChange)}({e.sessionStateChangeReason}) started.");
        // Handlers can run concurrently, so each flag update and its SendEvent finish before the
        // next handler changes the flag.
        await eventUpdateLock.WaitAsync();
        try
        {
            SessionStateChangeReason changeType = e.sessionStateChangeReason;
            logger.LogTrace($"{nameof(SessionLockEventSource)}.{nameof(HandleLockChange)}() Handling session change type {changeType}");

            // Only lock and unlock change the flag; for example, a SessionLogon reason matches no
            // case and sends no event.
            switch (changeType)
            {
                case SessionStateChangeReason.SessionLock:
                    sessionLocked = true;
                    SendEvent(new SessionLockEvent(sessionLocked));
                    break;
                case SessionStateChangeReason.SessionUnlock:
                    sessionLocked = false;
                    SendEvent(new SessionLockEvent(sessionLocked));
                    break;
            }
        }
        catch (Exception exception)
        {
            // The exception stops here because an error escaping an async void handler cannot be
            // observed by whoever raised the event.
            logger.LogError($"{nameof(SessionLockEventSource)}.{nameof(HandleLockChange)}({e.sessionStateChangeReason}) Error handling session change: {exception}");
        }
        finally
        {
            eventUpdateLock.Release();
        }
    }
}
