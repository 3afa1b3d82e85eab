using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Ipc
{
    // This is Server IPC Caller, for SYNCHRONOUS calls
    // which server can make on SilentMode process
    interface WelnoBexServerIpcCaller
    {
        Task HandleMessageAsync(HelperServiceResponseMessage request);
        /// <summary>
        /// Completes when a response carrying the same request ID reaches HandleMessageAsync.
        /// </summary>
        ValueTask<HelperServiceResponseMessage> RemoteCall(HelperServiceRequestMessage request, CancellationToken token);
    }
}
