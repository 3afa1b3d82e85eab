/*
 * Tracks the session state carried by IPF SessionStateChanged events. Each callback converts the
 * payload to a SessionStateChangeReason, caches it under StateLock, and emits a
 * SessionStateChangeEvent only when the value differs from the cache. The cache is nullable.
 * InvalidateState clears it, and until a new value arrives GetCurrentStatus completes with a null
 * result. Unexpected payloads are logged and leave the cached state untouched.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Intel.Cst.Core.Bus;
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.EventSource.Ipf
{
    internal class SessionStateChangeEventSource(ILoggerFactory loggerFactory, IConnectionUtility connectionUtility) : BaseIpfEventSource<SessionStateChangeEvent>(loggerFactory, connectionUtility)
    {
        /// <summary>
        /// Null means unknown. Because null differs from every value, the first event after
        /// creation or invalidation always emits.
        /// </summary>
        private SessionStateChangeReason? sessionStateChangeReason;

        protected override EventType EventType => EventType.SessionStateChanged;

        protected override Func<IpfData, CancellationToken, Task> EventCallback => HandleSessionStateChange;

        protected override Func<CancellationToken, Task<SessionStateChangeEvent>> CurrentStatusLambda => GetCurrentStatus;

        protected override void InvalidateState()
        {
            sessionStateChangeReason = null;
        }

        public Task<SessionStateChangeEvent> GetCurrentStatus(CancellationToken stoppingToken = default)
        {
            // The completed task's result is null while the reason is unknown.
            return Task.FromResult(sessionStateChangeReason.HasValue ? new SessionStateChangeEvent(sessionStateChangeReason.Value) : null);
        }

        private async Task HandleSessionStateChange(IpfData dataPtr, CancellationToken stoppingToken)
        {
            // The wait uses the stopping token and sits outside the try. A cancelled wait
            // therefore throws before a permit is held, and the finally never releases an
            // unacquired permit.
            await StateLock.WaitAsync(stoppingToken);

            try
            {
                logger.LogTrace($"{GetType().Name}.{nameof(HandleSessionStateChange)}({dataPtr}) Started...");

                // An ArgumentException raised in this block is reported as unexpected IPF data.
                // The cache keeps its previous value in that case.
                var newSessionState = (SessionStateChangeReason)dataPtr.ToBaseType();

                // Lifted nullable comparison. For example, null against any reason is unequal, and
                // the same reason twice is equal, so no event is sent.
                if (sessionStateChangeReason != newSessionState)
                {
                    sessionStateChangeReason = newSessionState;

                    SendEvent(new SessionStateChangeEvent(newSessionState));
                }

            }
            catch (ArgumentException)
            {
                logger.LogWarning($"{GetType().Name}.{nameof(HandleSessionStateChange)}() Got unexpected data from IPF: {dataPtr}! Not updating to new session state...");
            }
            catch (Exception e)
            {
                logger.LogError($"{GetType().Name}.{nameof(HandleSessionStateChange)}() Error handling session state update! Not updating to new session state... Exception: {e}");
            }
            finally
            {
                StateLock.Release();
            }
        }
    }
}
