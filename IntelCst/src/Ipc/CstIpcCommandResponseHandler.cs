using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Ipc
{
    // This service gets instantiated when CST sets up the IPC feature.
    // When messages are received over IPC connection, messageHandler is invoked
    // and we process incoming message.
    // It is only responsible for handing messages
    // Setting up the connection is done by the calling service
    class CstIpcCommandResponseHandler : WelnoBexIpcCommandResponseHandler, IMessageHandler<HelperServiceCommandResponseMessage>, IHostedService
    {
        private readonly IMessageBroker messageBroker;
        private readonly WelnoBexServerIpcCaller ipcCaller;
        private readonly ILogger<CstIpcCommandResponseHandler> logger;

        public CstIpcCommandResponseHandler(
            ILogger<CstIpcCommandResponseHandler> logger,
            IMessageBroker messageBroker,
            WelnoBexServerIpcCaller ipcCaller
        )
        {
            this.logger = logger;
            this.messageBroker = messageBroker;
            this.ipcCaller = ipcCaller;
            this.messageBroker.RegisterHelperServiceMessageHandler(this);
        }

        /// <summary>
        /// Passes the response on to the caller so the matching RemoteCall can complete.
        /// </summary>
        public async Task HandleMessageAsync(HelperServiceCommandResponseMessage request)
        {
            logger.LogDebug($"Helper service command response received: {request.RequestID}.");
            await ipcCaller.HandleMessageAsync(request);
        }

        /// <summary>
        /// Both host hooks do nothing; the work happens only in broker-driven HandleMessageAsync.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }
    }
}
