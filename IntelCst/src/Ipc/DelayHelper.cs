/*
 * Forwards IDelayHelper waits to Task.Delay, which ends cancelled once the token is cancelled.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Ipc
{
    class DelayHelper : IDelayHelper
    {
        public Task Delay(int milliseconds, CancellationToken cancellationToken)
        {
            return Task.Delay(milliseconds, cancellationToken);
        }
    }
}
