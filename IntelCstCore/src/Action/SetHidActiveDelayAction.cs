using System;

namespace Intel.Cst.Core.Action;

/// <summary>
/// Represents an <see cref="AbstractAction"/> to set the perceived duration of delay between human input and an HID device awakening.
/// </summary>
internal class SetHidActiveDelayAction : AbstractAction
{
    public int HidActiveDelay { get; }

    /// <summary>
    /// Stored as given, with no range check, so callers must pass a meaningful delay.
    /// </summary>
    public SetHidActiveDelayAction(Type sourceFeatureType, int targetDelay, IClock clock = null) : base(sourceFeatureType, clock)
    {
        HidActiveDelay = targetDelay;
    }
}
