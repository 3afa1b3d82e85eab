/*
 * Plain data holder with a monitor count, a presentation flag, time fields and a type string.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Intel.Cst.Client
{
    class DisplayInformationItem
    {
        /// <summary>
        /// Static, so Newtonsoft.Json leaves it out when serializing instances.
        /// </summary>
        public static string Identifier = "urn:x-intel:context:type:display:information";

        public int NumberOfMonitors;
        public bool PresentationMode;
        public string dateTime;
        public long ms;
        public string type;
    }
}
