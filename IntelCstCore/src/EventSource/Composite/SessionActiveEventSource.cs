/*
 * Derives a session-active flag from session state change events and publishes a
 * SessionActiveEvent only when that flag flips. Disconnect, logoff and lock make the session
 * inactive; connect, logon and unlock make it active; any other reason is ignored. A one-slot
 * semaphore serializes the updates, and GetCurrentStatus reports the current flag.
 */
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Core.EventSource.Composite
{
    /// <summary>
    /// This event source is notifying about changes in the ComputerState.Running value
    /// depending o the session change event
    /// </summary>
    class SessionActiveEventSource : BaseEventSource<SessionActiveEvent>
    {
        /// <summary>
        /// Starts true, so the first event published is a change to inactive.
        /// </summary>
        private bool sessionActive = true;
        private readonly IEventSource<SessionStateChangeEvent> sessionStateChangeEventSource;
        private readonly SemaphoreSlim eventUpdateLock;

        protected override Func<CancellationToken, Task<SessionActiveEvent>> CurrentStatusLambda => this.GetCurrentStatus;

        public SessionActiveEventSource(ILoggerFactory loggerFactory, IEventSource<SessionStateChangeEvent> sessionStateChangeEventSource) : base(loggerFactory)
        {
            this.sessionStateChangeEventSource = sessionStateChangeEventSource;
            this.eventUpdateLock = new SemaphoreSlim(1, 1);
        }

        public Task<SessionActiveEvent> GetCurrentStatus(CancellationToken stoppingToken = default)
        {
            return Task.FromResult(new SessionActiveEvent(sessionActive));
        }

        protected override async Task RegisterCallbacks(Bus.CallbackContainer newCallbackContainer)
        {
            await sessionStateChangeEventSource.RegisterEventHandler(HandleSessionChange);
        }

        protected override void ReleaseCallbacks()
        {
            // ReleaseCallbacks is synchronous, so the unregister task is not awaited;
            // ReportTaskFault logs any failure.
            sessionStateChangeEventSource.UnregisterEventHandler(HandleSessionChange)
                .ReportTaskFault(logger, $"{nameof(SessionActiveEventSource)}.{nameof(ReleaseCallbacks)}()", "Unregistering session state change event failed!");
        }

        /// <summary>
        /// This is an async void wrapper, so the caller does not wait for it. Exceptions from
        /// HandleSessionChangeInternal are caught and logged here.
        /// </summary>
        private async void HandleSessionChange(object? sender, SessionStateChangeEvent? sessionChangeEvent)
        {
            try
            {
                await HandleSessionChangeInternal(sessionChangeEvent!);
            }
            catch (Exception e)
            {
                logger.LogError($"{nameof(SessionActiveEventSource)}.{nameof(HandleSessionChange)}({sessionChangeEvent}) Failed to handle session change: {e}");
            }
        }

        private async Task HandleSessionChangeInternal(SessionStateChangeEvent sessionChangeEvent, CancellationToken stoppingToken = default)
        {
            logger.LogTrace($"{nameof(SessionActiveEventSource)}.{nameof(HandleSessionChange)}({sessionChangeEvent.sessionStateChangeReason}) started.");
            // The semaphore is taken before the try block, so finally releases only a slot that
            // was actually acquired. From HandleSessionChange the token is the default, so the
            // wait is never cancelled.
            await this.eventUpdateLock.WaitAsync(stoppingToken);
            try
            {
                var sessionStateChangeReason = sessionChangeEvent.sessionStateChangeReason;

                logger.LogTrace($"{nameof(SessionActiveEventSource)}.{nameof(HandleSessionChange)}({sessionChangeEvent.sessionStateChangeReason}) Handling session change type {sessionStateChangeReason}");

                bool newSessionActive;
                switch (sessionStateChangeReason)
                {
                    // The when guards match each reason with ==, grouping three reasons per
                    // outcome.
                    case var sr when sr == SessionStateChangeReason.RemoteDisconnect:
                    case var sr1 when sr1 == SessionStateChangeReason.SessionLogoff:
                    case var sr2 when sr2 == SessionStateChangeReason.SessionLock:
                        newSessionActive = false;
                        break;
                    case var sr3 when sr3 == SessionStateChangeReason.RemoteConnect:
                    case var sr4 when sr4 == SessionStateChangeReason.SessionLogon:
                    case var sr5 when sr5 == SessionStateChangeReason.SessionUnlock:
                        newSessionActive = true;
                        break;
                    default:
                        // A return inside try still runs finally, so an ignored reason releases
                        // the semaphore.
                        return;
                }

                // Example: while active, a SessionLock makes the session inactive and sends one
                // event; a following SessionLogoff finds it already inactive and sends nothing.
                if (sessionActive != newSessionActive)
                {
                    sessionActive = newSessionActive;
                    logger.LogTrace($"{nameof(SessionActiveEventSource)}.{nameof(HandleSessionChange)}({sessionChangeEvent.sessionStateChangeReason}) Session is now {(sessionActive ? "active" : "inactive")}");
                    this.SendEvent(new SessionActiveEvent(sessionActive));
                }
            }
            finally
            {
                this.eventUpdateLock.Release();
            }
        }
    }
}
