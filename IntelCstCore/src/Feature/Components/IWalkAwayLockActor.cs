using System;
using System.Threading.Tasks;
using System.Threading;

namespace Intel.Cst.Core.Feature.Components
{
    #region INTERFACES

    /// <summary>
    /// Interface to cause the WalkAwayLock to enable WalkAwayLock (or disable it),
    /// as well as to indicate whether it's view of OkToDim has changed
    /// </summary>
    internal interface IWalkAwayLockActor
    {
        /// <summary>
        /// Raised when a lock that was due after dimming gets cancelled.
        /// </summary>
        event EventHandler OnLockAfterDimCancel;
        /// <summary>
        /// Returns whether the session is active, so the lock can check it without holding session
        /// state itself.
        /// </summary>
        Func<bool> SessionActiveProvider { set; }

        /**
         * Property that indicates that the walkawaylock feature can assert an OkToDim value
         */
        bool OkToDim { get; set; }

        /**
         * Property that indicates that the feature is active and running.
         */
        bool FeatureActive { get; }

        bool ScreenDimmed { get; }

        Task StartWalkAwayLock(WalkAwayLockFeature.Options config, CancellationToken stoppingToken);

        /// <summary>
        /// restoreBrightness chooses whether the screen comes back to full brightness when the
        /// feature stops.
        /// </summary>
        Task StopWalkAwayLock(bool restoreBrightness, CancellationToken stoppingToken);
    }

    #endregion
}
