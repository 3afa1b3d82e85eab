using System.ComponentModel;
using static Intel.Cst.Core.Util.WelnobexDataVault;

namespace Intel.Cst.Core.Query
{
    /// <summary>
    /// Query to be performed on an external store such as an API or DataVault.
    /// </summary>
    /// <param name="sourceFeatureType">Source of this request.</param>
    /// <param name="rootPath">The root path in the datavault.</param>
    /// <param name="key">The key used to access the datavault</param>
    /// <param name="clock">Time Stamp of this object.</param>
    internal class ExternalStoreQuery : AbstractQuery
    {
        /// <summary>
        /// Both fields are fixed at construction and checked against their enums, so handlers may
        /// index lookup maps with them directly.
        /// </summary>
        public readonly DvNamespace rootPath;
        public readonly DvKey key;

        public ExternalStoreQuery(Type sourceFeatureType, DvNamespace rootPath, DvKey key, IClock? clock = null) : base(sourceFeatureType, clock)
        {
            // Enum.IsDefined rejects values cast from out-of-range integers, which would otherwise
            // pass the type check and fail later as a missing map key.
            if (!Enum.IsDefined(typeof(DvNamespace), rootPath))
            {
                throw new InvalidEnumArgumentException(nameof(rootPath), (int)rootPath, typeof(DvNamespace));
            }

            if (!Enum.IsDefined(typeof(DvKey), key))
            {
                throw new InvalidEnumArgumentException(nameof(key), (int)key, typeof(DvKey));
            }

            this.rootPath = rootPath;
            this.key = key;
        }

        public override string ToString()
        {
            // Appends the vault path, so a query for root R and key K logs as the base text
            // followed by "[/R/K]".
            return $"{base.ToString()}[/{rootPath}/{key}]";
        }

    }
}
