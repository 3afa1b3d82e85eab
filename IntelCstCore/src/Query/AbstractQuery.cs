namespace Intel.Cst.Core.Query;

using System;

/// <summary>
/// Query to store query entries from SensorTypes
/// This class is Abstract
/// </summary>
internal abstract class AbstractQuery
{
    /// <summary>
    /// time stamp; this will be set by the constructor
    /// </summary>
    public long CreatedStamp { get; protected set; }

    /// <summary>
    /// used to setup source Features for the policy
    /// </summary>
    public Type SourceFeatureType { get; protected set; }

    /// <summary>
    /// Note: MemberwiseClone is a shallow copy so be sure any
    /// new fields of reference type are also explicitly cloned
    /// here for proper behavior
    /// </summary>
    public virtual object Clone()
    {
        // Instances created this way keep the original CreatedStamp, so a copy reports the time
        // the original was made, not when it was cloned.
        return this.MemberwiseClone();
    }

    protected AbstractQuery(Type sourceFeatureType, IClock clock = null)
    {
        this.SourceFeatureType = sourceFeatureType;
        // Ticks are 100-nanosecond units in UTC, so 1 second equals 10,000,000 ticks. A supplied
        // clock lets tests fix the stamp; with null the system clock is used.
        this.CreatedStamp = null == clock ? DateTime.UtcNow.Ticks : clock.UtcNow.Ticks;
    }
}
