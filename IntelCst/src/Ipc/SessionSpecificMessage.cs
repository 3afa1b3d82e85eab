/*
 * Base for messages tied to a session; SessionId is kept locally and never serialized.
 */
using Newtonsoft.Json;
using System;

namespace Intel.Cst.Ipc
{
    abstract class SessionSpecificMessage : BaseMessage
    {
        [JsonIgnore]
        public Int64? SessionId { get; set; }

        protected SessionSpecificMessage()
        {
        }
    }
}
