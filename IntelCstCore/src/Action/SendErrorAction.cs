/*
 * Carries an error report about one feature. The two constructors differ only in how
 * ErrorDescription is produced: built from an enable/disable flag, or taken as given.
 */
using System;
using Intel.Cst.Client;

namespace Intel.Cst.Core.Action;

/// <summary>
/// Represents a <see cref="AbstractAction"/> to send an error response back to Presence and Security Awareness Service (PASA).
/// </summary>
internal class SendErrorAction : AbstractAction
{
    public FeatureType FeatureToSend { get; private set; }
    public ErrorType ErrorToSend { get; private set; }
    public string ErrorDescription { get; private set; }

    public SendErrorAction(Type sourceFeatureType, ErrorType errorToSend, FeatureType featureToSend, bool featureEnabled, IClock clock = null) : base(sourceFeatureType, clock)
    {
        ErrorToSend = errorToSend;
        FeatureToSend = featureToSend;
        // A true flag yields "Feature Enable Error" and false yields "Feature Disable Error".
        ErrorDescription = "Feature " + (featureEnabled ? "Enable" : "Disable") + " Error";
    }

    public SendErrorAction(Type sourceFeatureType, ErrorType errorToSend, FeatureType featureToSend, string errorDescription, IClock clock = null) : base(sourceFeatureType, clock)
    {
        ErrorToSend = errorToSend;
        FeatureToSend = featureToSend;
        // The caller's text is stored unchanged, with no null or empty check.
        ErrorDescription = errorDescription;
    }
}
