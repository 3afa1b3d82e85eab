using Intel.Cst.Client;
using Intel.Cst.Core.Action;
using Intel.Cst.Core.ActionHandler;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Feature.Components;

/// <summary>
/// This class will create an instance of the generic FeatureNotificationTracker for
/// invoking the ActionHandler: send_subscribed_event (via IActionHandler)
/// The ComputingState type S will be returned in the async call back.
/// </summary>
internal class FeatureNotificationTrackerFactory : IFeatureNotificationTrackerFactory
{
    private readonly ILoggerFactory loggerFactory;
    private readonly IActionHandler<SendSubscribedEventAction> sendSubscribedEventActionHandler;
    private readonly IClock clock;

    /// <summary>
    /// Dependencies are captured once here, so every tracker created later uses the same action
    /// handler and clock.
    /// </summary>
    public FeatureNotificationTrackerFactory(ILoggerFactory loggerFactory, IActionHandler<SendSubscribedEventAction> sendSubscribedEventActionHandler, IClock clock)
    {
        this.sendSubscribedEventActionHandler = sendSubscribedEventActionHandler;
        this.loggerFactory = loggerFactory;
        this.clock = clock;
    }

    /// <summary>
    /// Each call builds a new tracker with its own logger; the handler and clock instances are
    /// shared across every tracker this factory creates.
    /// </summary>
    public IFeatureNotificationTracker CreateFeatureNotificationTracker(Type type, EventType eventType, FeatureType featureType)
    {
        return new FeatureNotificationTracker(loggerFactory.CreateLogger<FeatureNotificationTracker>(), this.sendSubscribedEventActionHandler, this.clock, type, eventType, featureType);
    }
}
