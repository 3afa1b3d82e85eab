/*
 * Contract for sending a notification with an optional string payload.
 */
using System.Threading.Tasks;

namespace Intel.Cst.Ipc
{
    public interface WelnoBexIpcHelperService
    {
        Task SendHelperServiceNotification(NotificationType notificationType, string notificationPayload = null);
    }
}
