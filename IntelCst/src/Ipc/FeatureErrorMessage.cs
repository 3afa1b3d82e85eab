using Intel.Cst.Client;
using Newtonsoft.Json;

namespace Intel.Cst.Ipc
{
    /// <summary>
    /// A message sent by the service to notify clients of an error in a given feature. Only sent 
    /// in catastrophic scenarios where the protection type is disemboweled.
    /// </summary>
    class FeatureErrorMessage : UserClientGenericMessage
    {
        /// <summary>
        /// The state causing the error notification.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public Error State { get; private set; }

        /// <summary>
        /// The type of feature warning error this message represents.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public FeatureType FeatureType { get; private set; }

        /// <summary>
        /// Both members are Required.Always, so each must be present in the JSON.
        /// </summary>
        public FeatureErrorMessage(FeatureType featureType, Error state)
        {
            this.FeatureType = featureType;
            this.State = state;
        }
    }
}
