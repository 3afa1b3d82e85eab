/*
 * Holds the single capability flag for the touch pause scan feature, guarded by a lock, and
 * produces lock-protected snapshots of it.
 */
using Intel.Cst.Core.Util;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Client;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Feature.Components
{

    /// <summary>
    /// Status object for the touch pause scan feature.
    /// </summary>
    class TouchPauseScanFeatureState : BaseFeatureState
    {
        private readonly object stateLock = new object();

        public override FeatureType SourceFeatureType
        {
            get => FeatureType.TOUCH_PAUSE_SCAN;
        }

        /// <summary>
        /// Starts false, so the feature reads as not capable until a setter says otherwise.
        /// </summary>
        private bool touchPauseScanCapable = false;

        [PrimaryStatusMember]
        public bool FeatureCapable
        {
            get
            {
                lock (stateLock)
                {
                    return touchPauseScanCapable;
                }
            }
            set
            {
                lock (stateLock)
                {
                    // Observers are notified only on an actual change; assigning the current value
                    // does nothing.
                    if (touchPauseScanCapable != value)
                    {
                        touchPauseScanCapable = value;
                        NotifyOnChange();
                    }
                }
            }
        }

        /// <summary>
        /// Create a state object for touch pause scan. This defaults the
        /// feature to not capable.
        /// </summary>
        /// <param name="loggerFactory">State logger</param>
        /// <param name="notifyObservers">Callback to notify of changes</param>
        public TouchPauseScanFeatureState(ILoggerFactory? loggerFactory, Func<Task> notifyObservers)
            : base(loggerFactory?.CreateLogger<TouchPauseScanFeatureState>(), notifyObservers)
        { }


        /// <summary>
        /// Snapshot constructor: it passes a null logger and a null callback to the base, so the
        /// copy carries the value but has no observers.
        /// </summary>
        private TouchPauseScanFeatureState(
            bool touchPauseScanCapable) : base(null, null)
        {
            this.touchPauseScanCapable = touchPauseScanCapable;
        }

        public override IFeatureState GetCopy()
        {
            // Reading under stateLock keeps the copy from racing a concurrent setter.
            lock (stateLock)
            {
                return new TouchPauseScanFeatureState(
                    touchPauseScanCapable);
            }
        }
    }
}
