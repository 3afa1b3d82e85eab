using Newtonsoft.Json;

namespace Intel.Cst.Ipc
{
    // This class is used to Get Synchronous Messages from the service
    abstract class HelperServiceRequestMessage : HelperServiceRequestResponseMessage
    {
        [JsonIgnore]
        public string requestorUsername;
        public HelperServiceRequestMessage() : base()
        {
            // A null RequestID means the request is not yet numbered; building a response from it
            // throws.
            RequestID = null;
        }

        public HelperServiceRequestMessage(long requestID)
        {
            RequestID = requestID;
        }
    }
}
