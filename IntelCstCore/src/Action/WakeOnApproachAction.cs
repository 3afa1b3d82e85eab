using System;

namespace Intel.Cst.Core.Action;

/// <summary>
/// Represents an <see cref="AbstractAction"/> to enable or disable Wake-On-Approach and Wake-On-Motion policies.
/// </summary>
internal class WakeOnApproachAction : AbstractAction
{
    public bool WakeOnApproachEnabled { get; }

    /// <summary>
    /// A single flag covers both the wake-on-approach and wake-on-motion policies.
    /// </summary>
    public WakeOnApproachAction(Type sourceFeatureType, bool wakeOnApproachEnabled, IClock clock = null) : base(sourceFeatureType, clock)
    {
        WakeOnApproachEnabled = wakeOnApproachEnabled;
    }

    public override string ToString()
    {
        return base.ToString() + "[" + ((WakeOnApproachEnabled == true) ? "Enable" : "Disable") + "]";
    }
}
