/*
 * Reply to an ExecuteCommandRequestMessage that carries the command's JSON output, or null when
 * there is none.
 */
using Intel.Cst.Client;
using Newtonsoft.Json;
using System;

namespace Intel.Cst.Ipc
{
    class ExecuteCommandResponseMessage : UserClientResponseMessage
    {
        /// <summary>
        /// The command's output, if any. A null value indicates no output.
        /// </summary>
        [JsonProperty(Required = Required.AllowNull)]
        public string ResponseJson { get; private set; }

        /// <summary>
        /// Built by the service from the request, which supplies both the request id and the
        /// session id.
        /// </summary>
        public ExecuteCommandResponseMessage(ExecuteCommandRequestMessage requestMessage, Error status, string responseJson)
          : base(requestMessage, status)
        {
            this.ResponseJson = responseJson;
        }

        /// <summary>
        /// Used by Json.NET when reading a reply; SessionId is not on the wire, so it stays unset.
        /// </summary>
        [JsonConstructor]
        public ExecuteCommandResponseMessage(Int64 requestId, Error status, string responseJson)
          : base(requestId, status)
        {
            this.ResponseJson = responseJson;
        }
    }
}
