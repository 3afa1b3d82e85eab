/*
 * Builds named delays that wait on the injected IClock rather than on wall time. Each delay writes
 * a trace line when it starts and another when it ends, tagged with the source and timer name
 * given at creation. The factory keeps no state beyond its logger factory and clock, so every call
 * returns an independent delay.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// Creates delays that wait on the <see cref="IClock"/> and trace their source and name.
    /// </summary>
    internal class ClockDelayFactory : IClockDelayFactory
    {
        private readonly ILoggerFactory loggerFactory;
        private readonly IClock clock;

        public ClockDelayFactory(ILoggerFactory loggerFactory, IClock clock)
        {
            this.loggerFactory = loggerFactory;
            this.clock = clock;
        }

        /// <summary>
        /// Each call creates a fresh logger and delay object, so two delays with the same names do
        /// not share anything.
        /// </summary>
        public IClockDelay CreateClockDelay(string source, string timerName) =>
            new ClockDelay(loggerFactory.CreateLogger<ClockDelay>(), clock, source, timerName);

        private class ClockDelay : IClockDelay
        {
            private readonly ILogger<ClockDelay> logger;
            private readonly IClock clock;
            private readonly string source;
            private readonly string timerName;

            public ClockDelay(ILogger<ClockDelay> logger, IClock clock, string source, string timerName)
            {
                this.logger = logger;
                this.clock = clock;
                this.source = source;
                this.timerName = timerName;
            }

            public async Task Delay(int duration, CancellationToken cancellationToken)
            {
                logger.LogTrace("{Source}.{TimerName} waiting {Duration} ms", source, timerName, duration);
                // The elapsed trace is written only when the clock's delay finishes without
                // throwing. A cancelled wait skips it and lets the exception reach the caller.
                await clock.Delay(duration, cancellationToken);
                logger.LogTrace("{Source}.{TimerName} elapsed", source, timerName);
            }
        }
    }
}
