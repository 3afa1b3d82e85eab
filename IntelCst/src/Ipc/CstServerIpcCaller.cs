/*
 * Makes request/response calls on top of IpcSynchronizer, sending requests through
 * IServerMessageProxy and checking the types going out and coming back. Responses delivered by
 * CstIpcCommandResponseHandler reach the base class through HandleMessageAsync. RemoteCall returns
 * whatever response the base class yields, after checking its type.
 */
using Intel.Cst.Client;
using System;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Ipc
{
    // This class is used for sending Synchronous commands to Agent Process
    class CstServerIpcCaller : IpcSynchronizer, WelnoBexServerIpcCaller
    {
        private readonly IServerMessageProxy messageProxy;

        public CstServerIpcCaller(
            ILogger<CstServerIpcCaller> logger,
            IServerMessageProxy messageProxy
            )
            : base(logger)
        {
            this.messageProxy = messageProxy;
        }

        public async Task HandleMessageAsync(HelperServiceResponseMessage request)
        {
            await base.HandleMessageAsync(request).ConfigureAwait(false);
        }

        public async ValueTask<HelperServiceResponseMessage> RemoteCall(HelperServiceRequestMessage request, CancellationToken token)
        {
            var response = await base.RemoteCall(request, token).ConfigureAwait(false);

            // A response not derived from HelperServiceResponseMessage throws
            // NotSupportedException here instead of failing later in the cast.
            if (!MessageHelper.IsSubclassOrBase(typeof(HelperServiceResponseMessage), response.GetType()))
            {
                throw new NotSupportedException("Unexpected message type encountered.");
            }

            return (HelperServiceResponseMessage)response;
        }

        protected override async Task SendMessageToProxyAsync(RequestResponseBaseMessage request, CancellationToken token)
        {
            // Only HelperServiceCommandMessage and its subclasses pass; a
            // HelperServiceHelloMessage, though it is a request message, would throw
            // NotSupportedException here.
            if (!MessageHelper.IsSubclassOrBase(typeof(HelperServiceCommandMessage), request.GetType()))
            {
                throw new NotSupportedException("Unrecognized message type encountered.");
            }

            await messageProxy.SendMessageAsync((HelperServiceCommandMessage)request).ConfigureAwait(false);
        }

        protected override void ProcessResponse(RequestResponseBaseMessage serverResponse)
        {

        }
    }
}
