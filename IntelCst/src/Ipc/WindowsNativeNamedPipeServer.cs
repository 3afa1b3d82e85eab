using System;
using System.IO.Pipes;

namespace Intel.Cst.Ipc
{
    /// <summary>
    /// Creates Windows pipe server instances carrying an explicit ACL.
    /// </summary>
    static class WindowsNativeNamedPipeServer
    {
        /// <summary>
        /// The applicator adds the access rules; the pipe is created in message mode with them.
        /// </summary>
        public static NamedPipeServerStream GetPipeServer(string pipeName, int maxConnections, Action<PipeSecurity> securityApplicator)
        {
            var pipeSecurity = new PipeSecurity();
            securityApplicator(pipeSecurity);

            return NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, maxConnections, PipeTransmissionMode.Message,
                PipeOptions.Asynchronous, 0, 0, pipeSecurity);
        }
    }
}
