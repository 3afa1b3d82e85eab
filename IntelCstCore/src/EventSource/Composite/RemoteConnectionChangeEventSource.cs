/*
 * Combines session state changes, user name failure reports and ipf helper failure reports into
 * one boolean remote state, and publishes a RemoteConnectionChangeEvent only when that combined
 * value flips. Each of the three handlers updates its own flag while holding a shared one-slot
 * semaphore, then calls UpdateSessionAndNotify, which recomputes the combined value and compares
 * it with the last published one. RegisterCallbacks subscribes the handlers and ReleaseCallbacks
 * removes them. GetCurrentStatus returns the last published value and does not recompute it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Intel.Cst.Core.Bus;
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.EventSource.Composite
{
    /// <summary>
    ///  This event source is notifying about session state changes from Remote Connect to others, and vice versa
    /// İt uses the session state change event source to detect the SessionStateChangeReason.RemoteConnect and
    /// the SessionStateChangeReason.RemoteDisconnect session state.
    /// </summary>
    class RemoteConnectionChangeEventSource : BaseEventSource<RemoteConnectionChangeEvent>
    {
        private readonly IEventSource<SessionStateChangeEvent> sessionStateChangeEventSource;
        private readonly IEventSource<UserNameFailureEvent> userNameFailureEventSource;
        private readonly IEventSource<IpfHelperFailureEvent> ipfHelperFailureEventSource;
        /// <summary>
        /// Set to true on RemoteConnect and to false on RemoteDisconnect; every other session
        /// change reason leaves it as it is.
        /// </summary>
        private bool remoteConnected;
        /// <summary>
        /// Starts true, as ipfHelperOnline does, so the failure half of the combined state stays
        /// false until both sources report a failure.
        /// </summary>
        private bool userKnown = true;
        private bool ipfHelperOnline = true;
        /// <summary>
        /// Holds the last combined value that was published, so a recompute that gives the same
        /// value sends nothing. Because it starts false, the first event goes out only when the
        /// combined state becomes true.
        /// </summary>
        private bool badSessionState;
        /// <summary>
        /// One-slot semaphore shared by all three async void handlers, which can run at the same
        /// time, so the flags and badSessionState are only read and written by one handler at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim eventUpdateLock;

        protected override Func<CancellationToken, Task<RemoteConnectionChangeEvent>> CurrentStatusLambda => GetCurrentStatus;

        public RemoteConnectionChangeEventSource(ILoggerFactory loggerFactory, IEventSource<UserNameFailureEvent> userNameFailureEventSource, IEventSource<IpfHelperFailureEvent> ipfHelperFailureEventSource, IEventSource<SessionStateChangeEvent> sessionStateChangeEventSource) : base(loggerFactory)
        {
            this.sessionStateChangeEventSource = sessionStateChangeEventSource;
            this.userNameFailureEventSource = userNameFailureEventSource;
            this.ipfHelperFailureEventSource = ipfHelperFailureEventSource;
            this.eventUpdateLock = new SemaphoreSlim(1, 1);
        }

        public Task<RemoteConnectionChangeEvent> GetCurrentStatus(CancellationToken stoppingToken = default)
        {
            // Reads badSessionState without taking eventUpdateLock, so it returns whatever value
            // was last published.
            var remoteConnectionChangeEvent = new RemoteConnectionChangeEvent(badSessionState);
            return Task.FromResult(remoteConnectionChangeEvent);
        }

        protected override async Task RegisterCallbacks(CallbackContainer newCallbackContainer)
        {
            // The registrations are awaited in order, so if one throws, the later handlers are not
            // registered.
            await sessionStateChangeEventSource.RegisterEventHandler(HandleRemoteConnectionChange);
            await userNameFailureEventSource.RegisterEventHandler(HandleUserNameFailure);
            await ipfHelperFailureEventSource.RegisterEventHandler(HandleIpfHelperFailure);
        }

        protected override void ReleaseCallbacks()
        {
            // ReleaseCallbacks is synchronous, so the unregister tasks are not awaited;
            // ReportTaskFault logs any failure through the logger.
            sessionStateChangeEventSource.UnregisterEventHandler(HandleRemoteConnectionChange)
                                         .ReportTaskFault(logger, $"{nameof(RemoteConnectionChangeEventSource)}.{nameof(ReleaseCallbacks)}()", "Unregistering session state change event failed!");

            userNameFailureEventSource.UnregisterEventHandler(HandleUserNameFailure)
                                      .ReportTaskFault(logger, $"{nameof(RemoteConnectionChangeEventSource)}.{nameof(ReleaseCallbacks)}()", "Unregistering user name failure event failed!");

            ipfHelperFailureEventSource.UnregisterEventHandler(HandleIpfHelperFailure)
                                       .ReportTaskFault(logger, $"{nameof(RemoteConnectionChangeEventSource)}.{nameof(ReleaseCallbacks)}()", "Unregistering ipf helper failure event failed!");
        }

        /// <summary>
        /// This is async void, so the caller does not wait for it, and exceptions are caught and
        /// logged inside rather than returned to the caller.
        /// </summary>
        private async void HandleRemoteConnectionChange(object sender, SessionStateChangeEvent sessionChangeEvent)
        {
            logger.LogTrace($"{nameof(RemoteConnectionChangeEventSource)}.{nameof(HandleRemoteConnectionChange)}({sessionChangeEvent.sessionStateChangeReason}) started.");
            await eventUpdateLock.WaitAsync();
            try
            {
                var sessionStateChangeReason = sessionChangeEvent.sessionStateChangeReason;

                logger.LogTrace($"{nameof(RemoteConnectionChangeEventSource)}.{nameof(HandleRemoteConnectionChange)}() Handling session type {sessionStateChangeReason}.");
                if (sessionStateChangeReason == SessionStateChangeReason.RemoteConnect)
                {
                    remoteConnected = true;
                }
                else if (sessionStateChangeReason == SessionStateChangeReason.RemoteDisconnect)
                {
                    remoteConnected = false;
                }

                // Runs for every session change reason, even one that leaves remoteConnected
                // unchanged; UpdateSessionAndNotify sends nothing unless the combined value
                // actually changes.
                UpdateSessionAndNotify();
            }
            catch (Exception e)
            {
                logger.LogError($"{nameof(RemoteConnectionChangeEventSource)}.{nameof(HandleRemoteConnectionChange)}() Error handling session change: {e}");
            }
            finally
            {
                // Releasing in finally means an exception from SendEvent cannot leave the
                // semaphore held, which would block all three handlers forever.
                eventUpdateLock.Release();
            }
        }

        private async void HandleUserNameFailure(object? sender, UserNameFailureEvent userNameFailureEvent)
        {
            await eventUpdateLock.WaitAsync();
            try
            {
                var userKnownNow = !userNameFailureEvent.userNameInFailState;
                // Only a real transition of the user name state triggers a recompute; a repeated
                // failure report does nothing.
                if (userKnown != userKnownNow)
                {
                    userKnown = userKnownNow;
                    this.UpdateSessionAndNotify();
                }
            }
            catch (Exception e)
            {
                logger.LogError($"{nameof(RemoteConnectionChangeEventSource)}.{nameof(HandleUserNameFailure)}() Error attempting to update remote state: {e}.");
            }
            finally
            {
                eventUpdateLock.Release();
            }
        }

        private async void HandleIpfHelperFailure(object? sender, IpfHelperFailureEvent ipfHelperFailureEvent)
        {
            await eventUpdateLock.WaitAsync();
            try
            {
                var ipfHelperOnlineNow = !ipfHelperFailureEvent.ipfHelperInFailState;
                if (ipfHelperOnline != ipfHelperOnlineNow)
                {
                    ipfHelperOnline = ipfHelperOnlineNow;
                    this.UpdateSessionAndNotify();
                }
            }
            catch (Exception e)
            {
                logger.LogError($"{nameof(RemoteConnectionChangeEventSource)}.{nameof(HandleIpfHelperFailure)}() Error attempting to update remote state: {e}.");
            }
            finally
            {
                eventUpdateLock.Release();
            }
        }

        private void UpdateSessionAndNotify()
        {
            var isRemoteState = IsRemoteCompositeState();

            // Example: badSessionState is false, then both sources report a failure, so the
            // combined value becomes true and one event with true is sent; a third matching
            // failure report then sends nothing.
            if (badSessionState != isRemoteState)
            {
                badSessionState = isRemoteState;
                SendEvent(new RemoteConnectionChangeEvent(badSessionState));
            }
        }

        private bool IsRemoteCompositeState()
        {
            // && binds tighter than ||, so this reads as (!userKnown && !ipfHelperOnline) ||
            // remoteConnected. If only the user name fails and there is no remote session, the
            // result is false; if both sources fail, the result is true whatever remoteConnected
            // is.
            return !userKnown && !ipfHelperOnline || remoteConnected;
        }
    }
}
