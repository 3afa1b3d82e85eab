using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace Intel.Cst.Ipc
{
    /// <summary>
    /// Base for requests coming from a user client. The service fills in RequestorUsername locally,
    /// since it is never on the wire.
    /// </summary>
    abstract class UserClientRequestMessage : UserClientRequestResponseMessage
    {
        /// <summary>
        /// The name of the username of the requestor.
        /// Used to prevent cross-user access (1 user cannot activate/disable protection of
        /// another user or layered application data)
        /// Ignored for JSON serialization.
        /// </summary>
        [JsonIgnore]
        public string RequestorUsername;

        public UserClientRequestMessage()
        {
        }

        /// <summary>
        /// Sets RequestID for the deserializer path.
        /// </summary>
        public UserClientRequestMessage(Int64 requestId)
          : base(requestId)
        {
        }
    }
}
