using System;

namespace Intel.Cst.Core.Query
{
    /// <summary>
    /// Query for last HID input time
    /// </summary>
    internal class LastHidInputTimeQuery : AbstractQuery
    {
        /// <summary>
        /// Last HID input time query constructor
        /// </summary>
        /// <param name="sourceFeatureType">Source feature</param>
        /// <param name="clock">Clock object</param>
        public LastHidInputTimeQuery(Type sourceFeatureType, IClock? clock = null) : base(sourceFeatureType, clock)
        {
        }
    }
}
