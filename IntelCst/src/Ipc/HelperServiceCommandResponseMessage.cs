/*
 * Response to a helper service command, carrying the result as a string alongside the inherited
 * request ID and Status.
 */
using Intel.Cst.Client;
using Newtonsoft.Json;

namespace Intel.Cst.Ipc
{
    class HelperServiceCommandResponseMessage : HelperServiceResponseMessage
    {
        /// <summary>
        /// IpcCommandReceiver fills this with bool.ToString(), so results arrive as "True" or
        /// "False"; the property must be present when deserialized.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string ResponsePayload { get; private set; }

        public HelperServiceCommandResponseMessage() : base()
        { }

        public HelperServiceCommandResponseMessage(
            int requestId,
            Error status,
            string responsePayload
        ) : base(requestId, status)
        {
            ResponsePayload = responsePayload;
        }

        /// <summary>
        /// Both request-based constructors copy the request's ID and need that ID to be non-null.
        /// </summary>
        public HelperServiceCommandResponseMessage(
            HelperServiceCommandMessage requestMessage,
            Error status,
            string responsePayload
        ) : base(requestMessage, status)
        {
            ResponsePayload = responsePayload;
        }

        public HelperServiceCommandResponseMessage(
            HelperServiceRequestMessage requestMessage,
            Error status,
            string responsePayload
        ) : base(requestMessage, status)
        {
            ResponsePayload = responsePayload;
        }
    }
}
