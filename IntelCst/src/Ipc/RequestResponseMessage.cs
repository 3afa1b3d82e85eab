using System;
using System.Linq;
using Newtonsoft.Json;

namespace Intel.Cst.Ipc
{
    class RequestMessageSource : Attribute
    {
    }

    class EventMessageSource : Attribute
    {   
    }

    /// <summary>
    /// Abstract class holding common message members. This type of message represents an IPC message that
    /// belongs to a request-response interaction.
    /// </summary>
    abstract class RequestResponseBaseMessage : SessionSpecificMessage
    {
        /// <summary>
        /// Always means the key must be present in the JSON; the value may still be null because
        /// the field is nullable.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public long? RequestID;

        public RequestResponseBaseMessage()
        {
            // The parameterless path leaves the ID null so the type can still be built; the real
            // ID is given later or through the ID constructor.
            RequestID = null; //required to prevent serializer from throwing error
        }

        public RequestResponseBaseMessage(long requestID)
        {
            RequestID = requestID;
        }
    }
}
