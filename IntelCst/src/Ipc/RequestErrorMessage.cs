using System;
using Intel.Cst.Client;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace Intel.Cst.Ipc
{
    /// <summary>
    /// Message type sent in response to a request message when the request fails for an unknown reason. This may
    /// be due to an infrastructure level failure.
    /// </summary>
    class RequestErrorMessage : UserClientResponseMessage
    {
        /// <summary>
        /// Generic failure reply; takes the request's RequestID and SessionId, and both must be
        /// non-null.
        /// </summary>
        public RequestErrorMessage(UserClientRequestMessage requestMessage, Error status)
          : base(requestMessage, status)
        {
        }

        /// <summary>
        /// Json.NET binds requestId and status from the JSON keys of the same names.
        /// </summary>
        [JsonConstructor]
        public RequestErrorMessage(Int64 requestId, Error status)
          : base(requestId, status)
        {
        }
    }
}
