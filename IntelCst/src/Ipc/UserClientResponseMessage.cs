/*
 * Base for service-to-client replies: carries the request id and a required Error status, and when
 * built from a request also copies its session id.
 */
using Intel.Cst.Client;
using Newtonsoft.Json;
using System;
using System.Runtime.CompilerServices;

namespace Intel.Cst.Ipc
{
    /// <summary>
    /// Base class for responses sent from the service to a user client.
    /// </summary>
    abstract class UserClientResponseMessage : UserClientRequestResponseMessage
    {
        [JsonProperty(Required = Required.Always)]
        public Error Status { get; private set; }

        public UserClientResponseMessage(Int64 requestId, Error status)
        {
            this.RequestID = requestId;
            this.Status = status;
        }

        /// <summary>
        /// Throws InvalidOperationException if the request lacks a RequestID or a SessionId, since
        /// .Value is read on each.
        /// </summary>
        public UserClientResponseMessage(UserClientRequestMessage requestMessage, Error status)
          : this(requestMessage.RequestID.Value, status)
        {
            this.SessionId = requestMessage.SessionId.Value;
        }
    }
}
