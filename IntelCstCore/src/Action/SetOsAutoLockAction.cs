using System;

namespace Intel.Cst.Core.Action;

/// <summary>
/// Represents an <see cref="AbstractAction"/> to enable or disable the Windows auto-lock policy.
/// </summary>
internal class SetOsAutoLockAction : AbstractAction
{
    public bool AutoLockEnabled { get; }

    /// <summary>
    /// True enables the auto-lock policy and false disables it. The value cannot change after
    /// construction.
    /// </summary>
    public SetOsAutoLockAction(Type sourceFeatureType, bool autoLockEnabled, IClock clock = null) : base(sourceFeatureType, clock)
    {
        AutoLockEnabled = autoLockEnabled;
    }

    public override string ToString()
    {
        // Logged as Enable or Disable in brackets after the type name.
        return base.ToString() + "[" + ((AutoLockEnabled == true) ? "Enable" : "Disable") + "]";
    }
}
