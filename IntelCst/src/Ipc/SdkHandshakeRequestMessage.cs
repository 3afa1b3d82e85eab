using Newtonsoft.Json;

namespace Intel.Cst.Ipc
{
    /// <summary>
    /// The first line a client sends on a new pipe; the server rejects anything else as the opening
    /// message.
    /// </summary>
    class SdkHandshakeRequestMessage : BaseMessage
    {
        /// <summary>
        /// The version of the SDK used by the client.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public readonly string SdkVersion;

        public SdkHandshakeRequestMessage(string sdkVersion)
        {
            SdkVersion = sdkVersion;
        }
    }
}
