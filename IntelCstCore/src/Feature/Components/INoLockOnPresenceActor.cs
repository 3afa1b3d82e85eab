/*
 * Starts no-lock-on-presence with its feature options under a stopping token, stops it, and
 * reports whether the OS auto-lock is currently disabled.
 */
using System.Threading.Tasks;
using System.Threading;

namespace Intel.Cst.Core.Feature.Components
{
    #region INTERFACES

    internal interface INoLockOnPresenceActor
    {
        bool OsAutoLockDisabled { get; }

        Task StartNoLockOnPresence(NoLockOnPresenceFeature.Options options, CancellationToken stoppingToken);

        Task StopNoLockOnPresence();

    }

    #endregion INTERFACES
}
