namespace Intel.Cst.Core.Util
{
    public static class EventExtensions
    {
        /// <summary>
        /// True when handler is already in the invocation list of the event delegate.
        /// </summary>
        public static bool IsEventHandlerRegistered(Delegate? eventDelegate, Delegate handler) =>
            eventDelegate?.GetInvocationList().Contains(handler) ?? false;
    }
}
