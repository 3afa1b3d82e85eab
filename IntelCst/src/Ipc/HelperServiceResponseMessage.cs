/*
 * Base for responses, carrying the request ID and a required Status.
 */
using Intel.Cst.Client;
using Newtonsoft.Json;

namespace Intel.Cst.Ipc
{
    abstract class HelperServiceResponseMessage : HelperServiceRequestResponseMessage
    {
        [JsonIgnore]
        public string requestorUsername;

        [JsonProperty(Required = Required.Always)]
        public Error Status { get; private set; }

        public HelperServiceResponseMessage() : base()
        { }

        // When we are sending back response, we can set requestId of the request message
        public HelperServiceResponseMessage(long requestID, Error status)
        {
            this.RequestID = requestID;
            this.Status = status;
        }

        public HelperServiceResponseMessage(HelperServiceRequestMessage requestMessage, Error status)
        {
            // Value throws InvalidOperationException when RequestID is null, as it is for a
            // request made with the parameterless constructor and never given an ID.
            this.RequestID = requestMessage.RequestID.Value;
            this.Status = status;
        }
    }
}
