using System;

namespace Intel.Cst.Core.Action;

/// <summary>
/// Represents an <see cref="AbstractAction"/> to enable or disable the Windows Pause-On-Touch policy.
/// </summary>
internal class TouchPauseScanAction : AbstractAction
{
    public bool TouchPauseScanEnabled { get; }

    /// <summary>
    /// True enables pausing on touch and false disables it. The value is fixed at construction.
    /// </summary>
    public TouchPauseScanAction(Type sourceFeatureType, bool touchPauseScanEnabled, IClock clock = null) : base(sourceFeatureType, clock)
    {
        TouchPauseScanEnabled = touchPauseScanEnabled;
    }

    public override string ToString()
    {
        return base.ToString() + "[" + ((TouchPauseScanEnabled == true) ? "Enable" : "Disable") + "]";
    }
}
