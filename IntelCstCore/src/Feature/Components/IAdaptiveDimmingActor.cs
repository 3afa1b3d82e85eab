using System.Threading.Tasks;
using System.Threading;
using System;

namespace Intel.Cst.Core.Feature.Components
{
    #region INTERFACES

    /// <summary>
    /// Interface to cause the AdaptiveDimming to enable adaptive dimming (or disable it),
    /// as well as to indicate whether it's view of the OkToDim has changed
    /// </summary>
    internal interface IAdaptiveDimmingActor
    {
        /**
         * Property that indicates that the AdaptiveDimming feature (or WalkAwayLock) can
         * assert an OkToDim value
         */
        bool OkToDim { set; }

        /*
         * Property that indicates the state of the DimmingActive feature.
         */
        bool DimmingActive { get; }

        /*
         * Property that indicates that the feature is active and running.
         */
        bool FeatureActive { get; }

        /// <summary>
        /// Raised when dimming begins; the meaning of the int argument is not fixed by this
        /// interface.
        /// </summary>
        event EventHandler<int> OnDimStarted;

        /// <summary>
        /// Both a pre-dim delay and a not-present flag are passed, so a caller can start dimming
        /// with or without a lead time.
        /// </summary>
        Task StartAdaptiveDimming(int preDimTime, bool notPresent, AdaptiveDimmingFeature.Options config, CancellationToken stoppingToken);
        Task StopAdaptiveDimming(CancellationToken stoppingToken);

    }

    #endregion
}
