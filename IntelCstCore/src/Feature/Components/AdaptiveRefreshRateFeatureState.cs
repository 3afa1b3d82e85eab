using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Feature.Components
{
    using Intel.Cst.Client;

    /// <summary>
    /// The state of the adaptive refresh rate feature.
    /// </summary>
    internal class AdaptiveRefreshRateFeatureState : BaseFeatureState
    {
        /// <summary>
        /// Gets the source feature that this state belongs to.
        /// </summary>
        public override FeatureType SourceFeatureType => FeatureType.AdaptiveRefreshRate;

        /// <summary>
        /// true if system can sense attention using a 1 - 30Hz refresh rate, false otherwise.
        /// </summary>
        [ExtendedStatusMember]
        public bool LowRefreshRateCapable
        {
            get { lock (stateLock) { return lowRefreshRateCapable; } }
            // A notification is sent only when the value changes. This is also what can move
            // FeatureCapable, which has no setter of its own.
            set { lock (stateLock) { if (lowRefreshRateCapable != value) { lowRefreshRateCapable = value; NotifyOnChange(nameof(LowRefreshRateCapable)); } } }
        }

        /// <summary>
        /// true if system can sense attention using a 0Hz refresh rate, false otherwise.
        /// </summary>
        [ExtendedStatusMember]
        public bool ZeroRefreshRateCapable
        {
            get { lock (stateLock) { return zeroRefreshRateCapable; } }
            // Same rule as the low-rate flag: the setter notifies only on a real change, and
            // either flag alone is enough to make the feature capable.
            set { lock (stateLock) { if (zeroRefreshRateCapable != value) { zeroRefreshRateCapable = value; NotifyOnChange(nameof(ZeroRefreshRateCapable)); } } }
        }

        /// <summary>
        /// Indicates whether the feature is capable.
        /// </summary>
        [PrimaryStatusMember]
        public bool FeatureCapable
        {
            // The feature counts as capable when either refresh-rate mode is supported. Both false
            // gives false.
            get { lock (stateLock) { return lowRefreshRateCapable || zeroRefreshRateCapable; } }
        }

        /// <summary>
        /// true if system can sense attention using a 1 - 30Hz refresh rate, false otherwise.
        /// </summary>
        private bool lowRefreshRateCapable;
        /// <summary>
        /// true if system can sense attention using a 0Hz refresh rate, false otherwise.
        /// </summary>
        private bool zeroRefreshRateCapable;

        /// <summary>
        /// One lock guards both flags, so FeatureCapable and GetCopy read them as a pair.
        /// </summary>
        private readonly object stateLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="AdaptiveRefreshRateFeatureState"/> class.
        /// </summary>
        /// <param name="loggerFactory">Logger factory.</param>
        /// <param name="notifyObservers">Optional notify observers to use.</param>
        public AdaptiveRefreshRateFeatureState(ILoggerFactory loggerFactory, Func<Task> notifyObservers)
          : base(loggerFactory?.CreateLogger<AdaptiveRefreshRateFeatureState>(), notifyObservers)
        {
        }

        /// <summary>
        /// Snapshot constructor with no logger and no notifier. The fields are set directly, so
        /// creating the copy never fires change events.
        /// </summary>
        private AdaptiveRefreshRateFeatureState(bool lowRefreshRateCapable, bool zeroRefreshRateCapable)
          : base(null, null)
        {
            this.lowRefreshRateCapable = lowRefreshRateCapable;
            this.zeroRefreshRateCapable = zeroRefreshRateCapable;
        }
        /// <summary>
        /// Gets a copy of the adaptive refresh rate state.
        /// </summary>
        /// <returns>A copy of the feature state.</returns>
        public override IFeatureState GetCopy()
        {
            // Both flags are copied under the lock, so the copy never pairs an old low-rate value
            // with a new zero-rate value.
            lock (stateLock)
            {
                return new AdaptiveRefreshRateFeatureState(lowRefreshRateCapable, zeroRefreshRateCapable);
            }
        }
    }
}
