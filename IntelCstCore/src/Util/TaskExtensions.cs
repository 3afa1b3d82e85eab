using Microsoft.Extensions.Logging;

// In the namespace of Task, so that callers see the extensions without another using.
namespace System.Threading.Tasks
{
    internal static class TaskExtensions
    {
        /// <summary>
        /// Logs a fault of the task as an error once it ends; the returned task never faults.
        /// </summary>
        public static Task ReportTaskFault(this Task task, ILogger logger, string source, string message) =>
            task.ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    logger.LogError(t.Exception, "{Source} {Message} {Exception}", source, message, t.Exception);
                }
            }, TaskScheduler.Default);

        /// <summary>
        /// Awaits the task and logs, rather than throws, any exception it ends with.
        /// </summary>
        public static async Task SuppressAndLogException(this Task task, ILogger logger, string source, string message)
        {
            try
            {
                await task;
            }
            catch (Exception e)
            {
                logger.LogError(e, "{Source} {Message} {Exception}", source, message, e);
            }
        }
    }
}
