using Intel.Cst.Client;
using Newtonsoft.Json;

namespace Intel.Cst.Ipc
{
    /// <summary>
    /// A broadcast message that represents the success of a protection activation or deactivation.
    /// </summary>
    class FeatureSuccessMessage : UserClientGenericMessage
    {
        /// <summary>
        /// The response type that caused the success message.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public ResponseType ResponseType { get; private set; }

        /// <summary>
        /// The type of protection this message represents. Not 
        /// the type of protection type that succeeded, rather the
        /// effected layered application class
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public FeatureType FeatureType { get; private set; }

        /// <summary>
        /// FeatureType names the affected class of layered application, as in the property note,
        /// not the protection type that succeeded.
        /// </summary>
        public FeatureSuccessMessage(FeatureType featureType, ResponseType responseType)
        {
            this.FeatureType = featureType;
            this.ResponseType = responseType;
        }
    }
}
