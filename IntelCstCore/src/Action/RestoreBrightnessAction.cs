using System;

namespace Intel.Cst.Core.Action;

/// <summary>
/// Represents a <see cref="AbstractAction"/> to restore the screen brightness.
/// </summary>
internal class RestoreBrightnessAction : AbstractAction
{
    /// <summary>
    /// Carries no data; the handler decides which brightness counts as the restore point.
    /// </summary>
    public RestoreBrightnessAction(Type sourceFeatureType, IClock clock = null)
        : base(sourceFeatureType, clock)
    {
    }
}
