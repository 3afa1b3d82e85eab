/*
 * Immutable id and tag pair naming an IPF core session, with value equality and hashing over both
 * fields so copies compare equal.
 */
namespace Intel.Ipf.CoreLib.Native {
    internal readonly struct Session {
        /// <summary>
        /// Default instance with both fields at their default zero.
        /// </summary>
        public static readonly Session None = new Session();
        public readonly ulong SessionId;
        public readonly ulong SessionTag;

        public Session(ulong sessionId, ulong sessionTag) {
            SessionId = sessionId;
            SessionTag = sessionTag;
        }

        public override string ToString() => $"IpfCoreSession (id={SessionId}, tag={SessionTag})";

        public override bool Equals(object? obj) {
            if (obj is Session) {
                var other = (Session)obj;
                return Equals(other);
            }
            return false;
        }

        private bool Equals(Session other) => SessionId == other.SessionId && SessionTag == other.SessionTag;

        /// <summary>
        /// Multiplying the id hash by 397 before the XOR keeps swapped id and tag values from
        /// colliding; unchecked lets the product wrap.
        /// </summary>
        public override int GetHashCode() => unchecked((SessionId.GetHashCode() * 397) ^ SessionTag.GetHashCode());
    }
}
