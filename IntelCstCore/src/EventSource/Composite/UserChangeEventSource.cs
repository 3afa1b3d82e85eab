using Intel.Cst.Core.Bus;
using Intel.Cst.Core.Conf;
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Hosting;

namespace Intel.Cst.Core.EventSource.Composite;

/// <summary>
/// Event source to check for current user. Refreshes when attached to a session event source
/// </summary>
internal class UserChangeEventSource : BaseEventSource<UserChangeEvent>, IHostedService
{
    private readonly IEventSource<SessionStateChangeEvent>
        sessionStateChangeEventSource; // Can be used to check to refresh the current user

    private readonly IUserUtility       userUtility;  // Used to query the current user
    private readonly SemaphoreSlim      queryLocker;  // Used for mutual exclusion for querying the user
    private readonly IConnectionMonitor connectionMonitor;
    /// <summary>
    /// Stays default (never cancelled) until StartAsync runs, so callbacks fired before then cannot
    /// be cancelled.
    /// </summary>
    private          CancellationToken  shutdownToken;
    private          string?            previousUser = null;
    private          string?            currentUser  = null;

    /// <inheritdoc />
    protected override Func<CancellationToken, Task<UserChangeEvent>> CurrentStatusLambda => GetCurrentStatus;

    /// <summary>
    /// Constructor stores context for talking with IPF and subscribes for session state events if attached
    /// </summary>
    /// <param name="loggerFactory"></param>
    /// <param name="userUtility"></param>
    /// <param name="sessionStateChangeEventSource"></param>
    /// <param name="connectionMonitor"></param>
    public UserChangeEventSource(ILoggerFactory                        loggerFactory,
                                 IUserUtility                          userUtility,
                                 IEventSource<SessionStateChangeEvent> sessionStateChangeEventSource,
                                 IConnectionMonitor                    connectionMonitor) :
        base(loggerFactory)
    {
        this.sessionStateChangeEventSource = sessionStateChangeEventSource;
        this.userUtility                   = userUtility;
        queryLocker                        = new SemaphoreSlim(1, 1);
        this.connectionMonitor             = connectionMonitor;
    }

    protected override async Task RegisterCallbacks(CallbackContainer newCallbackContainer)
    {
        // Reconnecting to IPF re-queries the user, since a change may have happened while the
        // connection was down.
        connectionMonitor.OnIpfConnectionChange += OnIpfConnectionChange;
        await sessionStateChangeEventSource.RegisterEventHandler(HandleSessionChange);
    }

    protected override void ReleaseCallbacks()
    {
        connectionMonitor.OnIpfConnectionChange -= OnIpfConnectionChange;
        // Fire-and-forget because the override is synchronous; failures are logged by
        // ReportTaskFault.
        _ = sessionStateChangeEventSource.UnregisterEventHandler(HandleSessionChange).ReportTaskFault(logger, nameof(UserChangeEventSource) + ".ReleaseCallbacks()", "Unregistering session state change event failed!");
    }


    private async Task UpdateUserAndNotifyIfChanged(CancellationToken stoppingToken)
    {
        // Serialises the read-compare-write of previousUser and currentUser across startup,
        // session and connection callbacks.
        await queryLocker.WaitAsync(stoppingToken);
        try
        {
            logger.LogTrace($"UserChangeEventSource.UpdateUserAndNotifyIfChanged() started");

            string? user = userUtility.GetCurrentUserId();

            // If user has been changed, store the new user, notify event handlers
            if (!String.Equals(user, currentUser, StringComparison.InvariantCultureIgnoreCase))
            {
                previousUser = currentUser;
                currentUser  = user;

                logger.LogTrace($"UserChangeEventSource.UpdateUserAndNotifyIfChanged() Detected user change!");

                // Sent while queryLocker is held, so subscribers receive user changes one at a
                // time and in order.
                SendEvent(new UserChangeEvent(previousUser, currentUser));
            }
        }
        catch (Exception e)
        {
            // Errors are swallowed, leaving the cached users unchanged; a cancelled wait throws
            // before the try and is not caught here.
            logger.LogError($"{nameof(UserChangeEventSource)}.{nameof(UpdateUserAndNotifyIfChanged)}() failed to get current user. {e}");
        }
        finally
        {
            queryLocker.Release();
        }
    }

    /// <summary>
    /// Return user changed event
    /// </summary>
    /// <param name="stoppingToken"></param>
    /// <returns></returns>
    public async Task<UserChangeEvent> GetCurrentStatus(CancellationToken stoppingToken = default)
    {
        logger.LogTrace("UserChangeEventSource.GetCurrentStatus() starting.");
        await UpdateUserAndNotifyIfChanged(stoppingToken);
        // Reads the fields after the lock is released, so a concurrent update may be reflected in
        // the returned pair.
        return new UserChangeEvent(previousUser, currentUser);
    }

    /// <summary>
    /// Called by the session state change event if we are subscribed to the event. This callback will update the current user in the event there is a change.
    /// </summary>
    /// <param name="_sender">ignored</param>
    /// <param name="sessionChangeEvent">session change context</param>
    private async void HandleSessionChange(object? _sender, SessionStateChangeEvent? sessionChangeEvent)
    {
        if (sessionChangeEvent != null)
        {
            try
            {
                logger.LogTrace($"{nameof(UserChangeEventSource)}.{nameof(HandleSessionChange)}({sessionChangeEvent.sessionStateChangeReason}) started.");
                switch (sessionChangeEvent.sessionStateChangeReason)
                {
                    // Only these reasons can bring a different user into the session; lock and
                    // logoff keep the cached user.
                    case SessionStateChangeReason.ConsoleConnect:
                    case SessionStateChangeReason.SessionLogon:
                    case SessionStateChangeReason.SessionUnlock:
                        await UpdateUserAndNotifyIfChanged(shutdownToken);
                        break;
                }
            }
            catch (Exception e)
            {
                logger.LogError($"{nameof(UserChangeEventSource)}.{nameof(HandleSessionChange)}({sessionChangeEvent?.sessionStateChangeReason}) Error handling session change: {e}");
            }
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Kept so later callbacks use the host's start token when they query the user.
        shutdownToken = cancellationToken;
        await UpdateUserAndNotifyIfChanged(cancellationToken);
    }

    /// <summary>
    /// Nothing to stop; callbacks are released through the base class when the last handler
    /// unsubscribes.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Async void event handler; UpdateUserAndNotifyIfChanged catches its own errors, and a wait
    /// cancelled by the service's stop ends here.
    /// </summary>
    private async void OnIpfConnectionChange(bool connected)
    {
        if (connected)
        {
            try
            {
                await UpdateUserAndNotifyIfChanged(shutdownToken);
            }
            catch (OperationCanceledException)
            {
                // The service is stopping.
            }
        }
    }
}
