using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Core.Feature.Components
{
    /// <summary>
    /// Wakes the system as the user approaches. Each call takes a token so it can be abandoned
    /// during shutdown.
    /// </summary>
    internal interface IWakeOnApproachActor
    {
        /// <summary>
        /// Enable off lid wake
        /// </summary>
        /// <param name="cancellationToken">Termination token</param>
        Task EnableWakeOnApproach(CancellationToken cancellationToken);

        /// <summary>
        /// Disable off lid wake
        /// </summary>
        /// <param name="cancellationToken">Termination token</param>
        Task DisableWakeOnApproach(CancellationToken cancellationToken);

        /// <summary>
        /// Attempt to send a wake notification to CST Client
        /// </summary>
        /// <param name="cancellationToken">Termination token</param>
        Task SendWakeNotification(CancellationToken cancellationToken);
    }
}
