/*
 * Attaches a HelperServiceIpcConnectionChange handler to the helper transport's
 * OnIpcConnectionChange event and detaches it on demand.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Intel.Cst.Ipc
{
    class HelperServiceCallbackManager : ICallbackManager
    {
        private readonly IServerMessageTransport<NamedPipeHelperServiceMessageTransport> helperServiceMessageTransport;
        private readonly IpcConnectionChange helperCallback;

        public HelperServiceCallbackManager(
            IServerMessageTransport<NamedPipeHelperServiceMessageTransport> helperServiceMessageTransport,
            HelperServiceIpcConnectionChange helperCallback
        )
        {
            this.helperServiceMessageTransport = helperServiceMessageTransport;
            // The adapted delegate is created once and kept, so DisableCallback removes the same
            // instance that EnableCallback added; enabling twice subscribes twice and needs two
            // disables.
            this.helperCallback = new(helperCallback.Invoke);
        }

        public void EnableCallback()
        {
            helperServiceMessageTransport.OnIpcConnectionChange += helperCallback;
        }

        public void DisableCallback()
        {
            helperServiceMessageTransport.OnIpcConnectionChange -= helperCallback;
        }
    }
}
