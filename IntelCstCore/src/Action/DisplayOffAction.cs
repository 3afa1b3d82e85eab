using System;

namespace Intel.Cst.Core.Action;

/// <summary>
/// Represents an <see cref="AbstractAction"/> to turn off the display.
/// </summary>
internal class DisplayOffAction : AbstractAction
{
    /// <summary>
    /// Carries no data; the type alone selects the behaviour.
    /// </summary>
    public DisplayOffAction(Type sourceFeatureType, IClock clock = null) : base(sourceFeatureType, clock)
    {
    }
}
