namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// A boolean that threads change atomically.
    /// </summary>
    internal class InterlockedBoolean
    {
        private int value;

        public bool Value => Volatile.Read(ref value) != 0;

        /// <summary>
        /// Sets the value and returns true only when this call changed it.
        /// </summary>
        public bool Set(bool newValue)
        {
            int newInt = newValue ? 1 : 0;
            return Interlocked.Exchange(ref value, newInt) != newInt;
        }
    }
}
