/*
 * Wraps one OS sensing user presence reading in a sensor event and renders its presence and
 * engagement levels as text.
 */
using System.Text;
using Intel.Cst.Core.EventSource.Ipf;
using Intel.Cst.Core.Query;

namespace Intel.Cst.Core.SensorEvent
{
    public class OsSensingUserPresenceEvent : AbstractSensorEvent
    {
        public OsSensingUserPresence OsSensingUserPresence { get; set; }

        public OsSensingUserPresenceEvent(OsSensingUserPresence osSensingUserPresence, IClock clock = null) : base(clock)
        {
            OsSensingUserPresence = osSensingUserPresence;
        }

        public override string ToString()
        {
            var returnString = new StringBuilder();
            returnString.Append("OsSensingUserPresenceEvent: ");
            // The property has a public setter, so this text reflects whatever value was last
            // assigned, not only the one given to the constructor.
            returnString.Append($"Presence({OsSensingUserPresence.presenceLevel.ToString()}), Engagement({OsSensingUserPresence.engagementLevel.ToString()}).");

            return returnString.ToString();
        }
    }
}
