using System;
using Intel.Cst.Client;

namespace Intel.Cst.Core.Action;

/// <summary>
/// Represents an <see cref="AbstractAction"/> to send an Event notification back to Presence and Security Awareness Service (PASA).
/// </summary>
internal class SendSubscribedEventAction : AbstractAction
{
    public EventType EventToSend { get; private set; }
    public FeatureType FeatureToSend { get; private set; }
    /// <summary>
    /// Optional. Null means the event is sent with no payload.
    /// </summary>
    public string NotificationPayload { get; private set; } = null;

    public SendSubscribedEventAction(Type sourceFeatureType, EventType eventToSend, FeatureType featureToSend, string payload = null, IClock clock = null)
        : base(sourceFeatureType, clock)
    {
        EventToSend = eventToSend;
        FeatureToSend = featureToSend;
        NotificationPayload = payload;
    }
}
