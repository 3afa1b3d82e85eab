using Intel.Cst.Client;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace Intel.Cst.Ipc
{
    /// <summary>
    /// Broadcast event, not tied to any request.
    /// </summary>
    class EventMessage : UserClientGenericMessage
    {
        /// <summary>
        /// The type of event.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public EventType EventType { get; private set; }

        /// <summary>
        /// Used to filter messages sent from the server to the client.
        /// If the value is equal to None - the messages will work as usual.
        /// If the value isn't None, the event messages sent will be filtered to only include events related to that feature type
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public FeatureType FeatureType { get; private set; }

        /// <summary>
        /// Additional data related to the event, if any. null indicates no additional data
        /// </summary>
        [JsonProperty(Required = Required.AllowNull)]
        public String Payload { get; private set; }

        /// <summary>
        /// Payload defaults to null, meaning no extra data; it is still written, since the property
        /// is AllowNull.
        /// </summary>
        public EventMessage(EventType eventType, FeatureType featureType, String payload = null)
        {
            this.EventType = eventType;
            this.FeatureType = featureType;
            this.Payload = payload;
        }
    }
}
