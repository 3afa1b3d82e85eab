using System;
using Intel.Cst.Client;

namespace Intel.Cst.Core.Action;

/// <summary>
/// Represents an <see cref="AbstractAction"/> to send back success notification about a feature to Presence and Security Awareness Service (PASA).
/// </summary>
internal class SendEnableDisableSuccessAction : AbstractAction
{
    public FeatureType FeatureToSend { get; private set; }
    public ResponseType ResponseToSend { get; private set; }

    /// <summary>
    /// Note the argument order: the response comes before the feature, the reverse of the property
    /// order.
    /// </summary>
    public SendEnableDisableSuccessAction(Type sourceFeatureType, ResponseType responseToSend, FeatureType featureToSend, IClock clock = null) : base(sourceFeatureType, clock)
    {
        ResponseToSend = responseToSend;
        FeatureToSend = featureToSend;
    }
}
