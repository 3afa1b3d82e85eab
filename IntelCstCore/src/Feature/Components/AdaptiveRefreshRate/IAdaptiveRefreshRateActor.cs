/*
 * Starts adaptive refresh at a chosen refresh rate after an activation delay, tied to a stopping
 * token, and disables it again.
 */
using Intel.Cst.Core.ActionHandler;
using System.Threading.Tasks;
using System.Threading;

namespace Intel.Cst.Core.Feature.Components.AdaptiveRefreshRate
{
    internal interface IAdaptiveRefreshRateActor
    {
        Task StartAdaptiveRefreshRate(int activationDelay, RefreshRate refreshRate, CancellationToken stoppingToken);

        Task DisableAdaptiveRefresh();
    }
}
