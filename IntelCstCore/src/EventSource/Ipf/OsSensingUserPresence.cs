/*
 * Pairs an OS presence level with an OS engagement level in a single value.
 */
using Intel.Cst.Core.SensorEvent;

namespace Intel.Cst.Core.EventSource.Ipf
{
    public struct OsSensingUserPresence
    {
        public OsPresenceLevel presenceLevel;
        public OsEngagementLevel engagementLevel;
    }
}
