/*
 * Holds a single FeatureCapable flag for walk-away lock, read and written under stateLock, and
 * notifies observers through the base class only when the value actually changes. GetCopy builds a
 * snapshot through the private constructor, which passes a null logger and a null notifier to the
 * base, so the copy carries the flag and nothing else.
 */
using Intel.Cst.Client;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Intel.Cst.Core.Feature.Components
{
    internal class WalkAwayLockFeatureState : BaseFeatureState
    {
        private readonly object stateLock = new();

        private bool featureCapable;

        // Constructors

        public WalkAwayLockFeatureState(ILoggerFactory loggerFactory, Func<Task> notifyObservers) : base(loggerFactory?.CreateLogger<WalkAwayLockFeatureState>(), notifyObservers)
        {
        }

        /// <summary>
        /// Sets the field directly and skips the setter, so building a copy never triggers a
        /// notification.
        /// </summary>
        private WalkAwayLockFeatureState(bool featureCapable) : base(null, null)
        {
            this.featureCapable = featureCapable;
        }


        // Public Properties

        public override FeatureType SourceFeatureType { get { return FeatureType.WalkAwayLock; } }

        [PrimaryStatusMember]
        public bool FeatureCapable
        {
            get
            {
                lock (stateLock)
                {
                    return featureCapable;
                }
            }

            // Assigning the same value again is silent; only a real change calls NotifyOnChange.
            set
            {
                lock (stateLock)
                {
                    if (featureCapable != value)
                    {
                        featureCapable = value;
                        NotifyOnChange(nameof(FeatureCapable));
                    }
                }
            }
        }

        // IPC -> Downstream Interface

        public override IFeatureState GetCopy()
        {
            lock (stateLock)
            {
                return new WalkAwayLockFeatureState(featureCapable);
            }
        }
    }
}
