using System;

namespace Intel.Cst.Core.Action;

/// <summary>
/// Represents an <see cref="AbstractAction"/> to Lock the workstation.
/// </summary>
internal class WorkstationLockAction : AbstractAction
{
    /// <summary>
    /// Carries no data; the type alone asks for the workstation to be locked.
    /// </summary>
    public WorkstationLockAction(Type sourceFeatureType, IClock clock = null) : base(sourceFeatureType, clock)
    {
    }
}
