using System;

namespace Intel.Cst.Core.Action;

/// <summary>
/// Abstract Action class with logging
/// </summary>
internal abstract class AbstractAction : IAction
{
    /// <summary>
    /// Stamp time used for performance benchmarking.
    /// </summary>
    public long CreatedStamp { get; protected set; }
    /// <summary>
    /// The type of the feature that generated this action.
    /// </summary>
    public Type SourceFeatureType { get; protected set; }

    /// <summary>
    /// Clone the action.
    /// </summary>
    /// <returns>A superficial copy of the action.</returns>
    public virtual object Clone()
    {
        // Shallow copy. Reference-typed members stay shared between the clones.
        return MemberwiseClone();
    }

    /// <summary>
    /// An injected clock makes CreatedStamp deterministic in tests. Otherwise the system UTC time
    /// is used, in ticks.
    /// </summary>
    protected AbstractAction(Type sourceFeatureType, IClock clock = null)
    {
        SourceFeatureType = sourceFeatureType;
        if(clock == null)
        {
            CreatedStamp = DateTime.UtcNow.Ticks;
        } else
        {
            CreatedStamp = clock.UtcNow.Ticks;
        }
    }
}

/// <summary>
/// Implements <seealso cref="ICancellableAction"/>
/// </summary>
internal abstract class BaseCancellableAction : AbstractAction, ICancellableAction
{
    protected bool cancelled;
    protected BaseCancellableAction(Type sourceFeatureType, IClock clock = null) : base(sourceFeatureType, clock)
    {
    }

    /// <summary>
    /// Cancellation is one-way: setting false is ignored, so once cancelled an action stays
    /// cancelled.
    /// </summary>
    public bool Cancelled
    {
        get { return cancelled; }
        set { if (value) cancelled = value; }
    }
}
