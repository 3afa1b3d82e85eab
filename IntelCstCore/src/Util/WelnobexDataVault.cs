namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// Names and value types of the variables CST keeps in the platform data vault.
    /// </summary>
    public static class WelnobexDataVault
    {
        public enum DvNamespace
        {
            WELNOBEX
        }

        public enum DvKey
        {
            /// <summary>
            /// Brightness to restore after dimming, as a fraction scaled by 10000.
            /// </summary>
            RestorePointBrightness
        }

        /// <summary>
        /// Vault path of each namespace.
        /// </summary>
        public static readonly IReadOnlyDictionary<DvNamespace, string> RootPathMap = new Dictionary<DvNamespace, string>
        {
            { DvNamespace.WELNOBEX, "welnobex" }
        };

        /// <summary>
        /// Item1 is the key name in the vault, Item2 the type of its value and Item3 the output
        /// template a read fills.
        /// </summary>
        public static readonly IReadOnlyDictionary<DvKey, (string, Type, object)> KeyMap = new Dictionary<DvKey, (string, Type, object)>
        {
            { DvKey.RestorePointBrightness, ("RestorePointBrightness", typeof(uint), 0u) }
        };
    }

    /// <summary>
    /// Thrown when the data vault holds a value of another type than the key has.
    /// </summary>
    public class InconsistentDvKeyTypeException : Exception
    {
        public Type ExpectedType { get; }
        public Type ActualType { get; }

        public InconsistentDvKeyTypeException(string message, Type expectedType, Type actualType) : base(message)
        {
            ExpectedType = expectedType;
            ActualType = actualType;
        }
    }
}
