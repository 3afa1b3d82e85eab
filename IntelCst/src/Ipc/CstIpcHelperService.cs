/*
 * Sends notifications to the other side of the IPC link through IMessageProxy and turns every
 * failure into an ErrorException of type HelperServiceCommandError. Callers of
 * SendHelperServiceNotification therefore only need to catch ErrorException; the original
 * exception text is logged, but only a fixed description is passed on.
 */
using Intel.Cst.Client;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net.NetworkInformation;

namespace Intel.Cst.Ipc
{
    class CstIpcHelperService : WelnoBexIpcHelperService
    {
        private readonly IMessageHandler<HelperServiceCommandMessage> ipcCommandReceiver;
        private readonly ILogger<CstIpcHelperService> logger;
        private readonly IMessageProxy messageProxy;

        public CstIpcHelperService(
            ILogger<CstIpcHelperService> logger,
           IMessageHandler<HelperServiceCommandMessage> ipcCommandReceiver,
           IMessageProxy messageProxy
        )
        {
            this.ipcCommandReceiver = ipcCommandReceiver;
            this.messageProxy = messageProxy;
            this.logger = logger;
        }

        /// <summary>
        /// Builds a HelperServiceNotificationMessage from the type and the optional payload; a null
        /// payload is allowed and is sent as null.
        /// </summary>
        public async Task SendHelperServiceNotification(NotificationType notificationType, string notificationPayload = null)
        {
            try
            {
                HelperServiceNotificationMessage msg = new HelperServiceNotificationMessage(notificationType, notificationPayload);
                await messageProxy.SendMessageAsync(msg).ConfigureAwait(false);
            }
            catch (NoConnectionException)
            {
                throw new ErrorException(new Client.Error { ErrorType = ErrorType.HelperServiceCommandError, Description = "No connection to the WELNOBEX service" });
            }
            catch (ErrorException)
            {
                // An ErrorException raised by the proxy is rethrown unchanged; this catch must
                // stay before catch (Exception), or the exception would be wrapped again with a
                // generic description.
                throw;
            }
            catch (Exception ex)
            {
                logger.LogError($"Error communicating with WELNOBEX service: {ex}");
                throw new ErrorException(new Client.Error { ErrorType = ErrorType.HelperServiceCommandError, Description = "Failed to communicate with the WELNOBEX service" });
            }
        }
    }
}
