/*
 * Response that carries only an error Status for a request.
 */
using Newtonsoft.Json;
using Intel.Cst.Client;

namespace Intel.Cst.Ipc
{
    class HelperServiceRequestErrorMessage : HelperServiceResponseMessage
    {
        public HelperServiceRequestErrorMessage
        (
            HelperServiceRequestMessage requestMessage,
            Error status
        ) : base(requestMessage, status) { }

        /// <summary>
        /// Newtonsoft uses this constructor to deserialize, matching its parameters to the
        /// RequestID and Status properties by name.
        /// </summary>
        [JsonConstructor]
        public HelperServiceRequestErrorMessage
        (
            long requestID,
            Error status
        ) : base(requestID, status) { }
    }
}
