using System;

namespace Intel.Cst.Ipc
{
    /// <summary>
    /// Exception for no communication established via IPC.
    /// </summary>
    public class NoConnectionException : Exception
    {
        /// <summary>
        /// Used when no further detail is known, as in SendMessageAsync.
        /// </summary>
        public NoConnectionException()
        {
        }

        public NoConnectionException(string message)
          : base(message)
        {
        }
    }
}
