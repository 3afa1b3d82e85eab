/*
 * Server-side sender of notifications. Events, feature successes and feature errors are addressed
 * to a user by name and go through the server message proxy to that user's client sessions; send
 * failures propagate to the caller. Timer start and stop reports go to the debug transport on a
 * best-effort basis, and every failure there is logged and swallowed. Constructing the server
 * enables every supplied ICallbackManager.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Ipc
{
    [EventMessageSource]
    internal class CstIpcServer : WelnoBexIpcServer
    {
        private readonly IServerMessageProxy messageProxy;
        private readonly ILogger<CstIpcServer> logger;

        public CstIpcServer(ILogger<CstIpcServer> logger, IServerMessageProxy messageProxy, IEnumerable<ICallbackManager> callbacks)
        {
            this.logger = logger;
            this.messageProxy = messageProxy;

            // Enabling happens as a side effect of construction, so the callbacks are live once
            // this server exists.
            foreach (ICallbackManager callback in callbacks)
            {
                callback.EnableCallback();
            }
        }

        /// <summary>
        /// No exception handling here: a missing connection or any other send failure reaches the
        /// caller.
        /// </summary>
        public async Task SendEventNotification(string targetUsername, Client.EventType eventType, Client.FeatureType featureType, string payload = null)
        {
            await messageProxy.SendMessageAsync(targetUsername, new EventMessage(eventType, featureType, payload)).ConfigureAwait(false);
        }

        public async Task ReportFeatureSuccess(string targetUsername, Client.FeatureType featureType, Client.ResponseType responseType)
        {
            await messageProxy.SendMessageAsync(targetUsername, new FeatureSuccessMessage(featureType, responseType)).ConfigureAwait(false);
        }

        public async Task ReportFeatureError(string targetUsername, Client.FeatureType featureType, Client.Error state)
        {
            await messageProxy.SendMessageAsync(targetUsername, new FeatureErrorMessage(featureType, state)).ConfigureAwait(false);
        }

        /// <summary>
        /// Diagnostic only, so no failure may disturb the caller: a missing debug pipe is logged at
        /// trace level and any other error at debug level.
        /// </summary>
        public async Task ReportTimerStart(string source, string timerName, int duration)
        {
            TimerStartMessage message = new TimerStartMessage(source, timerName, duration);

            try
            {
                await messageProxy.SendMessageAsync(message).ConfigureAwait(false);
            }
            catch (NoConnectionException)
            {
                logger.LogTrace($"No debug pipe connection");
            }
            catch (Exception ex)
            {
                logger.LogDebug($"Failed to send debug message to client due to exception {ex}");
            }
        }

        public async Task ReportTimerStop(string source, string timerName, bool interrupted)
        {
            TimerStopMessage message = new TimerStopMessage(source, timerName, interrupted);

            try
            {
                await messageProxy.SendMessageAsync(message).ConfigureAwait(false);
            }
            catch (NoConnectionException)
            {
                logger.LogTrace($"No debug pipe connection");
            }
            catch (Exception ex)
            {
                logger.LogDebug($"Failed to send debug message to client due to exception {ex}");
            }
        }
    }
}
