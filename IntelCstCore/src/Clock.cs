/*
 * Gives IClock users the real UTC time and Task.Delay, so code that takes IClock can be run
 * against another clock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Core
{
    /// <summary>
    /// The system clock.
    /// </summary>
    internal class Clock : IClock
    {
        public DateTime UtcNow => DateTime.UtcNow;

        public Task Delay(int millisecondsDelay, CancellationToken cancellationToken) => Task.Delay(millisecondsDelay, cancellationToken);

        public Task Delay(int millisecondsDelay) => Task.Delay(millisecondsDelay);
    }
}
