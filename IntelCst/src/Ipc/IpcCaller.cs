/*
 * Client-side request/response caller built on IpcSynchronizer. It sends only user-client
 * request/response messages through the message proxy. As the broker's single response handler, it
 * hands responses to the synchronizer and narrows each result to UserClientResponseMessage. A
 * RequestErrorMessage from the server becomes Client.ErrorException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Intel.Cst.Client;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Ipc
{
    [RequestMessageSource]
    internal class IpcCaller : IpcSynchronizer, IIpcCaller, IMessageHandler<UserClientResponseMessage>
    {
        private readonly IMessageBroker messageBroker;
        private readonly IMessageProxy messageProxy;

        public IpcCaller(ILogger<IpcCaller> logger, IMessageBroker messageBroker, IMessageProxy messageProxy) : base(logger)
        {

            this.messageBroker = messageBroker;
            // register ourselves to handle response messages
            this.messageBroker.RegisterResponseMessageHandler(this);
            this.messageProxy = messageProxy;
        }

        public Task HandleMessageAsync(UserClientResponseMessage request) { return base.HandleMessageAsync(request); }

        /// <summary>
        /// This hides the base RemoteCall, so a call made through the base type skips this type
        /// check.
        /// </summary>
        public new async ValueTask<UserClientResponseMessage> RemoteCall(UserClientRequestMessage request, CancellationToken token)
        {
            RequestResponseBaseMessage message = await base.RemoteCall(request, token).ConfigureAwait(false);

            if (!MessageHelper.IsSubclassOrBase(typeof(UserClientResponseMessage), message.GetType()))
                throw new NotSupportedException("Unexpected message type encountered.");

            return (UserClientResponseMessage)message;
        }

        /// <summary>
        /// Guard applied before anything is written to the proxy.
        /// </summary>
        protected override Task SendMessageToProxyAsync(RequestResponseBaseMessage request, CancellationToken token)
        {
            // Make sure we don't try to send an invalid message to the proxy
            if (!MessageHelper.IsSubclassOrBase(typeof(UserClientRequestResponseMessage), request.GetType()))
                throw new NotSupportedException("Unrecognized message type encountered.");

            return messageProxy.SendMessageAsync((UserClientRequestResponseMessage)request);
        }

        protected override void ProcessResponse(RequestResponseBaseMessage serverResponse)
        {
            // The type comparison is exact, so only RequestErrorMessage itself, not a subclass, is
            // converted to an exception.
            if (typeof(RequestErrorMessage) == serverResponse.GetType())
                throw new ErrorException(((RequestErrorMessage)serverResponse).Status);
        }

    }
}
