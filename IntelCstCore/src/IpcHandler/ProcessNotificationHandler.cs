/*
 * Dispatches each notification to the one asynchronous handler registered for its type, after
 * logging it; types with no handler are ignored. A concurrent map lets registration and dispatch
 * run on different threads.
 */
using System.Collections.Concurrent;
using Intel.Cst.Ipc;

namespace Intel.Cst.Core.IpcHandler
{
    /// <summary>
    /// Calls the function registered for each notification the helper service sends.
    /// </summary>
    internal class ProcessNotificationHandler : IProcessNotificationHandler
    {
        private readonly ILogger<ProcessNotificationHandler> logger;
        private readonly ConcurrentDictionary<NotificationType, Func<NotificationType, string, Task>> handlers = new();

        public ProcessNotificationHandler(ILogger<ProcessNotificationHandler> logger)
        {
            this.logger = logger;
        }

        /// <inheritdoc />
        public Task ProcessNotification(NotificationType notificationType, string notificationPayload = null)
        {
            logger.LogInformation($"{nameof(ProcessNotificationHandler)}.{nameof(ProcessNotification)}() {notificationType}: {notificationPayload}");
            // Returns the handler's task without awaiting it and passes the payload even when it
            // is null; a type with no handler finishes at once.
            return handlers.TryGetValue(notificationType, out var handler) ? handler(notificationType, notificationPayload) : Task.CompletedTask;
        }

        /// <inheritdoc />
        public void RegisterHandler(NotificationType notificationType, Func<NotificationType, string, Task> functionPtr)
        {
            // Registering a type again replaces its earlier handler.
            handlers[notificationType] = functionPtr;
        }
    }
}
