/*
 * Derives a connected-standby flag from screen state events: SCREEN_OFF means true and every other
 * screen state means false. The handler updates the cached flag under the base class's StateLock.
 * It emits a ConnectedStandbyEvent only when the flag changes. GetCurrentStatus reads the cached
 * value without the lock. Registration and release attach and detach the handler on the screen
 * state source.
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
    internal class ConnectedStandbyEventSource(ILoggerFactory loggerFactory, IEventSource<ScreenStateEvent> screenStateEventSource) : BaseEventSource<ConnectedStandbyEvent>(loggerFactory)
    {
        /// <summary>
        /// Starts false, so screen-on events sent before any screen-off emit nothing.
        /// </summary>
        private bool inConnectedStandby;

        protected override Func<CancellationToken, Task<ConnectedStandbyEvent>> CurrentStatusLambda => GetCurrentStatus;

        public Task<ConnectedStandbyEvent> GetCurrentStatus(CancellationToken stoppingToken = default)
        {
            return Task.FromResult(new ConnectedStandbyEvent(inConnectedStandby));
        }

        private async void HandleScreenState(object sender, ScreenStateEvent screenStateEvent)
        {
            // Null events return before the lock is taken, so nothing has to be released.
            if (screenStateEvent == null)
            {
                return;
            }

            logger.LogTrace($"{GetType().Name}.{nameof(HandleScreenState)}({screenStateEvent}) started.");
            await StateLock.WaitAsync();

            try
            {
                // Any state other than SCREEN_OFF maps to false, so only transitions into or out
                // of SCREEN_OFF produce an event.
                bool newInConnectedStandby = screenStateEvent.screenState == ScreenState.SCREEN_OFF;
                if (inConnectedStandby != newInConnectedStandby)
                {
                    inConnectedStandby = newInConnectedStandby;
                    SendEvent(new ConnectedStandbyEvent(inConnectedStandby));
                }
            }
            catch (Exception e)
            {
                logger.LogError($"{GetType().Name}.{nameof(HandleScreenState)}({screenStateEvent}) Error handling screen state change event: {e}");
            }
            finally
            {
                StateLock.Release();
            }
        }

        protected override async Task RegisterCallbacks(CallbackContainer newCallbackContainer)
        {
            await screenStateEventSource.RegisterEventHandler(HandleScreenState);
        }

        protected override void ReleaseCallbacks()
        {
            // Not awaited because ReleaseCallbacks is synchronous. The pending task goes to
            // ReportTaskFault along with context for logging.
            _ = screenStateEventSource.UnregisterEventHandler(HandleScreenState).ReportTaskFault(logger, $"{GetType().Name}.{nameof(ReleaseCallbacks)}()", "Unregistering screen state change event failed!");
        }
    }
}
