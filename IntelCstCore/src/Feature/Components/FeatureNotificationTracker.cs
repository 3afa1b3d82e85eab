using System;
using System.Threading;
using System.Threading.Tasks;
using Intel.Cst.Client;
using Intel.Cst.Core.ActionHandler;
using Intel.Cst.Core.Action;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Feature.Components
{
    /// <summary>
    /// Tracks the notification state of a feature, ensuring it is notified activity on an edge basis.
    /// </summary>
    internal class FeatureNotificationTracker : IFeatureNotificationTracker
    {
        /// <summary>
        /// featureActive holds only these two values. A long is used so that Interlocked.Exchange
        /// can switch it atomically.
        /// </summary>
        private const long FEATURE_ACTIVE = 1;
        private const long FEATURE_INACTIVE = 0;
        private long featureActive;
        private readonly ILogger<FeatureNotificationTracker> logger;
        private readonly IActionHandler<SendSubscribedEventAction> sendSubscribedEventActionHandler;
        private readonly IClock clock;
        private readonly Type type;
        private readonly EventType eventType;
        private readonly FeatureType featureType;

        /// <summary>
        /// Initializes an instance of <see cref="FeatureNotificationTracker"/>
        /// </summary>
        /// <param name="logger">The logger to use for logging.</param>
        /// <param name="sendSubscribedEventActionHandler">The feature's sendSubscribedEventActionHandler.</param>
        /// <param name="clock">The time clock.</param>
        /// <param name="type">The type of tracker.</param>
        /// <param name="eventType">The EventType to send.</param>
        /// <param name="featureType">The FeatureType.</param>
        public FeatureNotificationTracker(ILogger<FeatureNotificationTracker> logger, IActionHandler<SendSubscribedEventAction> sendSubscribedEventActionHandler, IClock clock, Type type, EventType eventType, FeatureType featureType)
        {
            this.sendSubscribedEventActionHandler = sendSubscribedEventActionHandler;
            this.logger = logger;
            this.clock = clock;
            this.type = type;
            this.eventType = eventType;
            this.featureType = featureType;
        }

        /// <summary>
        /// Sends the activity notification.
        /// </summary>
        /// <param name="isActive">Determines whether to send a feature active or inactive notification.</param>
        private async Task SendFeatureActivityNotification(bool isActive)
        {
            try
            {
                // The activity is sent as the text of the bool, "True" or "False".
                var e = new SendSubscribedEventAction(type, eventType, featureType, isActive.ToString(), clock);
                // CancellationToken.None is passed, so a send that has started is never cancelled
                // by the caller.
                await sendSubscribedEventActionHandler.SendAction(e, CancellationToken.None);
            }
            catch (Exception e2)
            {
                // A failure is logged and swallowed, so callers never see it. The stored active or
                // inactive state has already changed and is not rolled back, so that edge will not
                // be sent again unless force is used.
                logger.LogError($"{nameof(FeatureNotificationTracker)}.{nameof(SendFeatureActivityNotification)}() Unable to send notification of {type} to client. Exception: {e2}");
            }
        }

        /// <summary>
        /// Sends a feature active message.
        /// </summary>
        /// <param name="force">Force sending the message.</param>
        public async Task SendFeatureActive(bool force = false)
        {
            // The exchange sets the state to active and returns the old value in one atomic step.
            // Only the caller that moves it from inactive sends the notification, so concurrent or
            // repeated calls send one notice per edge unless force is set.
            if (Interlocked.Exchange(ref featureActive, FEATURE_ACTIVE) == FEATURE_INACTIVE || force)
            {
                await SendFeatureActivityNotification(true);
            }
        }

        /// <summary>
        /// Sends a feature inactive message.
        /// </summary>
        /// <param name="force">Force sending the message.</param>
        public async Task SendFeatureInactive(bool force = false)
        {
            // This mirrors SendFeatureActive. Only the transition from active to inactive
            // notifies, unless force is set. The state starts at 0, inactive, so an inactive call
            // before any active call sends nothing.
            if (Interlocked.Exchange(ref featureActive, FEATURE_INACTIVE) == FEATURE_ACTIVE || force)
            {
                await SendFeatureActivityNotification(false);
            }
        }
    }
}
