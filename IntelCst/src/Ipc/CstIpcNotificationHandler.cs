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
    class CstIpcNotificationHandler : WelnoBexIpcNotificationHandler, IMessageHandler<HelperServiceNotificationMessage>, IHostedService
    {
        private readonly IMessageBroker messageBroker;
        private readonly IProcessNotificationHandler notificationHandler;
        private readonly ILogger<CstIpcNotificationHandler> logger;

        public CstIpcNotificationHandler(
            ILogger<CstIpcNotificationHandler> logger,
            IMessageBroker messageBroker,
            IProcessNotificationHandler notificationHandler
        )
        {
            this.logger = logger;
            this.messageBroker = messageBroker;
            this.notificationHandler = notificationHandler;
            this.messageBroker.RegisterHelperServiceMessageHandler(this);
        }

        public async Task HandleMessageAsync(HelperServiceNotificationMessage request)
        {
            logger.LogDebug($"Helper service notification received: {request.NotificationType}.");
            // Type and payload are passed through as received, and the payload may be null.
            await notificationHandler.ProcessNotification(request.NotificationType, request.NotificationPayload);
        }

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
