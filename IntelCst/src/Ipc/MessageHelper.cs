using System;

namespace Intel.Cst.Ipc
{
    static class MessageHelper
    {
        /// <summary>
        /// Returns true if concreteEvent is a subclass of baseEvent, or they are the same type. Returns false otherwise.
        /// </summary>
        /// <param name="baseEvent"></param>
        /// <param name="concreteEvent"></param>
        /// <returns></returns>
        public static bool IsSubclassOrBase(Type baseEvent, Type concreteEvent)
        {
            // Also true when both types are equal, which IsSubclassOf alone would report as false.
            return concreteEvent.IsSubclassOf(baseEvent) || baseEvent == concreteEvent;
        }
    }
}
