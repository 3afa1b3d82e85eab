/*
 * Creates asynchronous, bidirectional named-pipe client streams on the local machine, by default
 * for the pipe that ClientAppMessageTransport serves.
 */
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Intel.Cst.Ipc
{
    class NamedPipeClientFactory : INamedPipeClientFactory
    {
        /// <summary>
        /// "." is the server name that targets the local machine.
        /// </summary>
        private const string THIS_MACHINE = ".";

        private NamedPipeClientStream GetWindowsPipeClient(string pipeName)
        {
            return new NamedPipeClientStream(THIS_MACHINE, pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        }

        private NamedPipeClientStream GetLinuxPipeClient(string pipeName)
        {
            return new NamedPipeClientStream(THIS_MACHINE, pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        }

        public NamedPipeClientStream GetNamedPipeClient(string pipeName = "IntelCstServicePipe")
        {
            NamedPipeClientStream pipeClient;
            // Both platform helpers build an identical stream, so this runtime check only chooses
            // which helper runs.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                pipeClient = GetWindowsPipeClient(pipeName);
            }
            else
            {
                pipeClient = GetLinuxPipeClient(pipeName);
            }

            return pipeClient;
        }
    }
}
