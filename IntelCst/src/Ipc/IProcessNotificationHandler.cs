/*
 * Processes notifications, with handlers registered per NotificationType that take the type and
 * its payload.
 */
using System;
using System.Threading.Tasks;

namespace Intel.Cst.Ipc
{
    public interface IProcessNotificationHandler
    {
        Task ProcessNotification(NotificationType notificationType, string notificationPayload = null);
        void RegisterHandler(NotificationType notificationType, Func<NotificationType, string, Task> functionPtr);
    }
}
