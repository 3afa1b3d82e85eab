using System;

namespace Intel.Cst.Core.Query
{
    /// <summary>
    /// Query for the status of Touch Pause Scan
    /// </summary>
    internal class TouchPauseScanStatusQuery : AbstractQuery
    {
        /// <summary>
        /// Touch Pause Scan Status query constructor
        /// </summary>
        /// <param name="sourceFeatureType"></param>
        /// <param name="clock"></param>
        public TouchPauseScanStatusQuery(Type sourceFeatureType, IClock? clock = null) : base(sourceFeatureType, clock)
        {
        }
    }
}
