using Newtonsoft.Json;

namespace Intel.Cst.Ipc
{
    /// <summary>
    /// The server's reply to SdkHandshakeRequestMessage; on the client, ConnectionAllowed false
    /// becomes an SdkMismatchException.
    /// </summary>
    class SdkHandshakeResponseMessage : BaseMessage
    {
        /// <summary>
        /// The version of the SDK used by the service.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public readonly string ServiceSdkVersion;

        /// <summary>
        /// Whether the connection is allowed (ie, the client SDK version is compatible
        /// with the service SDK version).
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public readonly bool ConnectionAllowed;

        /// <summary>
        /// ServiceSdkVersion is set even on refusal, so the client can report both versions.
        /// </summary>
        public SdkHandshakeResponseMessage(string serviceSdkVersion, bool connectionAllowed)
        {
            ServiceSdkVersion = serviceSdkVersion;
            ConnectionAllowed = connectionAllowed;
        }
    }
}
