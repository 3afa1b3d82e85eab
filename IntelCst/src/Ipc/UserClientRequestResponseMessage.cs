using System;

namespace Intel.Cst.Ipc
{
    /// <summary>
    /// Abstract class that holds common information for user client-service request-response messages.
    /// </summary>
    abstract class UserClientRequestResponseMessage : RequestResponseBaseMessage
    {
        /// <summary>
        /// The base leaves RequestID null.
        /// </summary>
        public UserClientRequestResponseMessage()
        {
        }

        public UserClientRequestResponseMessage(Int64 requestId)
          : base(requestId)
        {
        }
    }
}
