/*
 * Derives a user-name failure flag from user change events. A change whose new user name is null
 * or empty means failure, and any other name means recovery. RegisterCallbacks subscribes to the
 * user change source and ReleaseCallbacks unsubscribes. Each change is compared with the stored
 * flag under a private semaphore, and an event is sent only when the flag flips. There is no
 * current-status lambda.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Intel.Cst.Core.Bus;
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.EventSource.NonIpf;

/**
 * Monitors user changes and reports when the current user name is missing or becomes available again
 */
class UserNameFailureEventSource : BaseEventSource<UserNameFailureEvent>
{
    private readonly IEventSource<UserChangeEvent> userChangeEventSource;
    /// <summary>
    /// Starts false, so a first change that names a user sends nothing.
    /// </summary>
    private bool userNameFailureState;
    private readonly SemaphoreSlim stateLock = new SemaphoreSlim(1, 1);

    public UserNameFailureEventSource(ILoggerFactory loggerFactory, 
        IEventSource<UserChangeEvent> userChangeEventSource) 
        : base(loggerFactory)
    {
        this.userChangeEventSource = userChangeEventSource;
    }

    protected override Func<CancellationToken, Task<UserNameFailureEvent>>? CurrentStatusLambda => null;
    protected override Task RegisterCallbacks(CallbackContainer newCallbackContainer)
    {
        userChangeEventSource.RegisterEventHandler(HandleUserChange);
        return Task.CompletedTask;
    }

    protected override void ReleaseCallbacks()
    {
        userChangeEventSource.UnregisterEventHandler(HandleUserChange);
    }

    /// <summary>
    /// Async void, so the user change source does not wait for this handler or see its failures.
    /// </summary>
    private async void HandleUserChange(object? sender, UserChangeEvent userChangeEvent)
    {
        await stateLock.WaitAsync();
        try
        {
            var isUserUnset = string.IsNullOrEmpty(userChangeEvent.newUser);
            // E.g. flag false and an empty newUser sends true. A second empty user sends nothing.
            // A named user after that sends false.
            if (userNameFailureState != isUserUnset)
            {
                userNameFailureState = isUserUnset;
                SendEvent(new UserNameFailureEvent(userNameFailureState));
            }
        }
        catch (Exception ex)
        {
            logger.LogError($"{nameof(UserNameFailureEventSource)}.{nameof(HandleUserChange)}({userChangeEvent}) Error handling user change: {ex}!");
        }
        finally
        {
            stateLock.Release();
        }
    }
}
