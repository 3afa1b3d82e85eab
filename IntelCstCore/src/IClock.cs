/*
 * Abstracts the current UTC time and timed delays, which can be called with or without a
 * cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Core
{
    public interface IClock
    {
        DateTime UtcNow { get; }

        Task Delay(int millisecondsDelay, CancellationToken cancellationToken);

        Task Delay(int millisecondsDelay);
    }
}
