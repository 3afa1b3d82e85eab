using System;
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Ipf.CoreLib
{
    /// <summary>
    /// Helpers for running tasks
    /// </summary>
    public static class TaskUtilities
    {
        /// <summary>
        /// Waits for the task for at most <paramref name="timeoutMs"/> milliseconds and returns its result.
        /// </summary>
        /// <exception cref="TimeoutException">the task did not end in time</exception>
        public static async Task<T> RunWithTimeout<T>(Task<T> task, int timeoutMs, CancellationToken cancellationToken = default)
        {
            await RunWithTimeout((Task)task, timeoutMs, cancellationToken).ConfigureAwait(false);
            return await task.ConfigureAwait(false);
        }

        /// <summary>
        /// Waits for the task for at most <paramref name="timeoutMs"/> milliseconds.
        /// </summary>
        /// <exception cref="TimeoutException">the task did not end in time</exception>
        public static async Task RunWithTimeout(Task task, int timeoutMs, CancellationToken cancellationToken = default)
        {
            try
            {
                await task.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs), cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                throw new TimeoutException($"Task did not complete within {timeoutMs} ms");
            }
        }
    }
}
