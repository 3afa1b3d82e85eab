/*
 * Turns wake on approach on or off and raises the wake notification event by handing action
 * objects to injected handlers. Each method wraps its one send in a catch-all that logs the error,
 * so failures, including cancellation through the token, never reach the caller and the returned
 * task completes normally.
 */
using Intel.Cst.Client;
using Intel.Cst.Core.Action;
using Intel.Cst.Core.ActionHandler;
using Intel.Cst.Core.Util;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Core.Feature.Components
{
    /// <inheritdoc cref="IWakeOnApproachActor"/>
    class WakeOnApproachActor : IWakeOnApproachActor
    {
        /// <summary>
        /// All three dependencies are injected and held for the actor's lifetime; no state changes
        /// after construction.
        /// </summary>
        private readonly ILogger<WakeOnApproachActor> logger;
        private readonly IActionHandler<WakeOnApproachAction> wakeOnApproachActionHandler;
        private readonly IActionHandler<SendSubscribedEventAction> sendSubscribedEventActionHandler;

        public WakeOnApproachActor(ILogger<WakeOnApproachActor> logger,
                                   IActionHandler<WakeOnApproachAction> wakeOnApproachActionHandler,
                                   IActionHandler<SendSubscribedEventAction> sendSubscribedEventActionHandler)
        {
            this.logger = logger;
            this.wakeOnApproachActionHandler = wakeOnApproachActionHandler;
            this.sendSubscribedEventActionHandler = sendSubscribedEventActionHandler;
        }

        /// <inheritdoc />
        public async Task EnableWakeOnApproach(CancellationToken cancellationToken)
        {
            try
            {
                // The boolean in the action selects enabling; DisableWakeOnApproach sends the same
                // action type with false.
                await wakeOnApproachActionHandler.SendAction(new WakeOnApproachAction(this.GetType(), true), cancellationToken);
            }
            catch (Exception e)
            {
                // Logged as an error instead of rethrown, so a caller cannot tell from the task
                // whether enabling succeeded.
                logger.LogError(nameof(WakeOnApproachActor) + '.' + nameof(EnableWakeOnApproach) + $"() Couldn't enable wake on approach: {e}");
            }
        }

        /// <inheritdoc />
        public async Task DisableWakeOnApproach(CancellationToken cancellationToken)
        {
            try
            {
                await wakeOnApproachActionHandler.SendAction(new WakeOnApproachAction(this.GetType(), false), cancellationToken);
            }
            catch (Exception e)
            {
                logger.LogError(nameof(WakeOnApproachActor) + '.' + nameof(DisableWakeOnApproach) + $"() Couldn't disable wake on approach: {e}");
            }
        }

        /// <inheritdoc />
        public async Task SendWakeNotification(CancellationToken cancellationToken)
        {
            try
            {
                // Trace lines before and after the send bracket it, so a missing second trace in
                // the logs marks a send that threw.
                this.logger.LogTrace(nameof(WakeOnApproachActor) + '.' + nameof(SendWakeNotification) + "() started.");
                // The event is tagged with WAKE_ON_APPROACH_NOTIFICATION and the WAKE_ON_APPROACH
                // feature type, and the sender's type identifies this actor as the source.
                await sendSubscribedEventActionHandler.SendAction(new SendSubscribedEventAction(this.GetType(),
                                                                                                EventType.WAKE_ON_APPROACH_NOTIFICATION,
                                                                                                FeatureType.WAKE_ON_APPROACH), cancellationToken);
                this.logger.LogTrace(nameof(WakeOnApproachActor) + '.' + nameof(SendWakeNotification) + "() Sent WOA event.");
            }
            catch (Exception e)
            {
                logger.LogError(nameof(WakeOnApproachActor) + '.' + nameof(SendWakeNotification) + $"() Error handling WOA notification: {e}");
            }
        }
    }
}
