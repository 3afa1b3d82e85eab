/*
 * Builds restartable one-shot timers that count down on the injected IClock and may run a callback
 * when they elapse. Start swaps in a new CancellationTokenSource under runLock and runs the wait
 * in the background. The background wait only completes the timer if its source is still the
 * current one, so superseded runs have no effect.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// Creates timers that run on the <see cref="IClock"/>.
    /// </summary>
    internal class ClockTimerFactory : IClockTimerFactory
    {
        private readonly ILoggerFactory loggerFactory;
        private readonly IClock clock;

        public ClockTimerFactory(ILoggerFactory loggerFactory, IClock clock)
        {
            this.loggerFactory = loggerFactory;
            this.clock = clock;
        }

        public IClockTimer CreateClockTimer(string source, string timerName) => CreateClockTimer(source, timerName, null);

        public IClockTimer CreateClockTimer(string source, string timerName, Func<Task>? whenElapsed) =>
            new ClockTimer(loggerFactory.CreateLogger<ClockTimer>(), clock, source, timerName, whenElapsed);

        /// <summary>
        /// Completed is true until the first Start and false from each Start until the duration
        /// has passed. Cancel ends the run without the callback, and the timer reads as completed
        /// again, as before its first Start. Start during a run restarts it.
        /// </summary>
        private class ClockTimer : IClockTimer
        {
            private readonly ILogger<ClockTimer> logger;
            private readonly IClock clock;
            private readonly string source;
            private readonly string timerName;
            private readonly Func<Task>? whenElapsed;
            private readonly object runLock = new object();
            /// <summary>
            /// Source of the current run, or null when the timer is idle. It is read and written
            /// only under runLock.
            /// </summary>
            private CancellationTokenSource? run;
            /// <summary>
            /// Volatile because Completed reads it without taking the lock.
            /// </summary>
            private volatile bool completed = true;

            public ClockTimer(ILogger<ClockTimer> logger, IClock clock, string source, string timerName, Func<Task>? whenElapsed)
            {
                this.logger = logger;
                this.clock = clock;
                this.source = source;
                this.timerName = timerName;
                this.whenElapsed = whenElapsed;
            }

            public bool Completed => completed;

            public Task Start(int duration)
            {
                // The new source is created before the lock, so the lock is held only for the
                // swap.
                CancellationTokenSource newRun = new CancellationTokenSource();
                lock (runLock)
                {
                    // Cancelling the old run is what makes a restart. For example, Start(1000) at
                    // t=0 and then Start(500) at t=300 cancels the first wait, so the callback
                    // runs once, at t=800.
                    run?.Cancel();
                    run = newRun;
                    completed = false;
                }
                logger.LogTrace("{Source}.{TimerName} started for {Duration} ms", source, timerName, duration);
                // Runs in the background without being awaited, so Start returns right away and
                // failures are only logged.
                _ = RunAsync(duration, newRun);
                return Task.CompletedTask;
            }

            private async Task RunAsync(int duration, CancellationTokenSource thisRun)
            {
                try
                {
                    await clock.Delay(duration, thisRun.Token);
                    lock (runLock)
                    {
                        // The delay can finish just as Start or Cancel replaces the run, before it
                        // sees the cancellation. This check keeps that stale run from marking the
                        // timer completed or firing the callback.
                        if (run != thisRun)
                        {
                            return;
                        }
                        run = null;
                        completed = true;
                    }
                    logger.LogTrace("{Source}.{TimerName} elapsed", source, timerName);
                    // The callback runs outside the lock, so it can call Start or Cancel itself.
                    // An OperationCanceledException thrown by the callback is swallowed by the
                    // first catch without a log.
                    await (whenElapsed?.Invoke() ?? Task.CompletedTask);
                }
                catch (OperationCanceledException)
                {
                    // Cancelled or restarted.
                }
                catch (Exception e)
                {
                    logger.LogError(e, "{Source}.{TimerName} callback failed! Exception: {Exception}", source, timerName, e);
                }
            }

            public Task Cancel()
            {
                lock (runLock)
                {
                    run?.Cancel();
                    run = null;
                    // Cancel sets Completed to true even in the middle of a run, so after Cancel
                    // the timer reads the same as a timer that was never started.
                    completed = true;
                }
                return Task.CompletedTask;
            }
        }
    }
}
