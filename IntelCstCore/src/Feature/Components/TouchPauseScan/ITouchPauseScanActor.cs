/*
 * Enables touch pause scan after an activation delay and disables it, with both calls taking a
 * stopping token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Core.Feature.Components.TouchPauseScan
{
    internal interface ITouchPauseScanActor
    {
        Task EnableTouchPauseScan(int activationDelay, CancellationToken stoppingToken);
        Task DisableTouchPauseScan(CancellationToken stoppingToken);
    }
}
