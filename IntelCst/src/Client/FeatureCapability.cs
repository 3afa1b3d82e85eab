using System.Collections.Generic;
using Newtonsoft.Json;

namespace Intel.Cst.Client
{
    /// <summary>
    /// Capability of one feature: whether it can run, plus the extended status items that tell why.
    /// </summary>
    public class FeatureCapability
    {
        /// <summary>
        /// True when every primary status of the feature allows it to run.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public bool Capable { get; private set; }

        /// <summary>
        /// Extended status items by name; a value may be null.
        /// </summary>
        [JsonProperty(Required = Required.AllowNull)]
        public IDictionary<string, string?> ExtendedStatus { get; private set; }

        [JsonConstructor]
        public FeatureCapability(bool capable, IDictionary<string, string?> extendedStatus)
        {
            Capable = capable;
            ExtendedStatus = extendedStatus;
        }
    }
}
