using System;

namespace Intel.Cst.Core.Query
{
    /// <summary>
    /// Query to return the presence sensor type on the system.
    /// This can be one of:
    /// - NFC
    /// - Webcam
    /// </summary>
    /// <param name="clock"></param>
    internal class BiometricPresenceSensorTypeQuery : AbstractQuery
    {
        /// <summary>
        /// Constructor for BiometricPresenceQuery
        /// </summary>
        /// <param name="clock"></param>
        public BiometricPresenceSensorTypeQuery(Type sourceFeatureType, IClock? clock = null) : base(sourceFeatureType, clock)
        {
        }
    }
}
