/*
 * Turns audio stream activity into an in-call flag. It subscribes to an audio stream event source,
 * copies each event's audioStreamActive value into userInCall, and emits a CallEvent only when
 * that value flips. The handler reads and writes the flag under the base class's StateLock.
 * GetCurrentStatus reports the cached flag without taking that lock.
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
    internal class CallEventSource(
        ILoggerFactory loggerFactory,
        IEventSource<AudioStreamEvent> audioStreamEventSource)
        : BaseEventSource<CallEvent>(loggerFactory)
    {
        /// <summary>
        /// Cached call state. It starts false, so a first event with an inactive stream sends
        /// nothing.
        /// </summary>
        private bool userInCall;

        protected override Func<CancellationToken, Task<CallEvent>> CurrentStatusLambda => GetCurrentStatus;

        public Task<CallEvent> GetCurrentStatus(CancellationToken stoppingToken = default)
        {
            // Returns an already completed task built from the cached flag. The flag is read
            // without waiting on StateLock.
            return Task.FromResult(new CallEvent(userInCall));
        }

        protected override async Task RegisterCallbacks(CallbackContainer newCallbackContainer)
        {
            await audioStreamEventSource.RegisterEventHandler(HandleAudioStreamChange);
        }

        protected override void ReleaseCallbacks()
        {
            // ReleaseCallbacks is synchronous, so the unregister task is not awaited here. It is
            // handed to ReportTaskFault with the logger and context text.
            _ = audioStreamEventSource.UnregisterEventHandler(HandleAudioStreamChange).ReportTaskFault(logger, $"{GetType().Name}.{nameof(ReleaseCallbacks)}()", "Unregistering audio stream event source failed!");
        }

        /// <summary>
        /// The semaphore is awaited outside the try, so the finally releases only a permit this
        /// call actually holds.
        /// </summary>
        private async void HandleAudioStreamChange(object sender, AudioStreamEvent audioStreamEvent)
        {
            logger.LogTrace($"{GetType().Name}.{nameof(HandleAudioStreamChange)}({audioStreamEvent.audioStreamActive}) Started");

            await StateLock.WaitAsync();
            try
            {
                // Repeated values are dropped. For example, true, true, false sends two events.
                if (userInCall != audioStreamEvent.audioStreamActive)
                {
                    logger.LogTrace($"{GetType().Name}.{nameof(HandleAudioStreamChange)}() Audio stream change detected. Setting speaker state to: {audioStreamEvent.audioStreamActive}");

                    userInCall = audioStreamEvent.audioStreamActive;

                    SendEvent(new CallEvent(userInCall));
                }
            }
            catch (Exception e)
            {
                logger.LogTrace($"{GetType().Name}.{nameof(HandleAudioStreamChange)}({audioStreamEvent.audioStreamActive}) Error audio stream event: {e}");
            }
            finally
            {
                StateLock.Release();
            }
        }
    }
}
