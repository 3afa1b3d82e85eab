/*
 * Holds the inputs that decide whether wake on approach is capable: the active sensor and its
 * source, the battery percentage, the power source, presence capability, whether the feature is
 * enabled, and the low-battery wake setting. It also keeps a derived featureCapable flag. Each
 * setter writes under stateLock and, only when the value actually changes, calls
 * EvaluateFeatureCapableChange. That method recomputes the flag with
 * IsFeatureCapableFromStateChanges and notifies observers only when the flag flips. GetCopy
 * returns a snapshot that carries just that flag, with no logger or notifier.
 */
using Intel.Cst.Client;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Intel.Cst.Core.Feature.Components
{
    internal partial class WakeOnApproachFeatureState : BaseFeatureState
    {
        /// <summary>
        /// Derived value; it is written only by EvaluateFeatureCapableChange and by the copy
        /// constructor.
        /// </summary>
        private bool featureCapable;

        // Constructors

        public WakeOnApproachFeatureState(ILoggerFactory loggerFactory, Func<Task> notifyObservers) : base(loggerFactory?.CreateLogger<WakeOnApproachFeatureState>(), notifyObservers)
        {
        }

        /// <summary>
        /// Used only by GetCopy; it passes a null logger and a null notify callback to the base, so
        /// the copy carries state only.
        /// </summary>
        private WakeOnApproachFeatureState(bool featureCapable) : base(null, null)
        {
            this.featureCapable = featureCapable;
        }


        // Public Properties

        public override FeatureType SourceFeatureType { get { return FeatureType.WakeOnApproach; } }

        /// <summary>
        /// Has no setter; its value follows from the other properties and is never assigned from
        /// outside.
        /// </summary>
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
        }

        // Dependency membership

        public BiometricPresenceSensor ActiveSensor
        {
            get
            {
                lock (stateLock)
                {
                    return activeSensor;
                }
            }
            // Every setter below follows the same pattern: compare, store and re-evaluate, all
            // under the lock, so assigning an equal value causes no evaluation or notification.
            set
            {
                lock (stateLock)
                {
                    if (activeSensor != value)
                    {
                        activeSensor = value;
                        EvaluateFeatureCapableChange(nameof(ActiveSensor));
                    }
                }
            }
        }

        /// <summary>
        /// Nullable, and null is distinct from every percentage, so moving to or from null also
        /// triggers evaluation.
        /// </summary>
        public uint? BatteryPercentage
        {
            get
            {
                lock (stateLock)
                {
                    return batteryPercentage;
                }
            }
            set
            {
                lock (stateLock)
                {
                    if (batteryPercentage != value)
                    {
                        batteryPercentage = value;
                        EvaluateFeatureCapableChange(nameof(BatteryPercentage));
                    }
                }
            }
        }

        /// <summary>
        /// Nullable like BatteryPercentage, so a change between null and a power source counts as a
        /// change.
        /// </summary>
        public OsPowerSourceChangeEvent.PowerSource? PowerState
        {
            get
            {
                lock (stateLock)
                {
                    return powerState;
                }
            }
            set
            {
                lock (stateLock)
                {
                    if (powerState != value)
                    {
                        powerState = value;
                        EvaluateFeatureCapableChange(nameof(PowerState));
                    }
                }
            }
        }

        public bool PresenceCapable
        {
            get
            {
                lock (stateLock)
                {
                    return presenceCapable;
                }
            }
            set
            {
                lock (stateLock)
                {
                    if (presenceCapable != value)
                    {
                        presenceCapable = value;
                        EvaluateFeatureCapableChange(nameof(PresenceCapable));
                    }
                }
            }
        }

        public bool FeatureEnabled
        {
            get
            {
                lock (stateLock)
                {
                    return featureEnabled;
                }
            }
            set
            {
                lock (stateLock)
                {
                    if (featureEnabled != value)
                    {
                        featureEnabled = value;
                        // The trigger name passed here is the field name, not the property name.
                        EvaluateFeatureCapableChange(nameof(featureEnabled));
                    }
                }
            }
        }

        public bool WakeOnLowBattery
        {
            get
            {
                lock (stateLock)
                {
                    return wakeOnLowBattery;
                }
            }
            set
            {
                lock (stateLock)
                {
                    if (wakeOnLowBattery != value)
                    {
                        wakeOnLowBattery = value;
                        EvaluateFeatureCapableChange(nameof(WakeOnLowBattery));
                    }
                }
            }
        }

        public SensorSource ActiveSensorSource
        {
            get
            {
                lock (stateLock)
                {
                    return activeSensorSource;
                }
            }
            set
            {
                lock (stateLock)
                {
                    if (activeSensorSource != value)
                    {
                        activeSensorSource = value;
                        EvaluateFeatureCapableChange(nameof(ActiveSensorSource));
                    }
                }
            }
        }

        // IPC -> Downstream Interface

        public override IFeatureState GetCopy()
        {
            // Taking the lock keeps the copy from reading featureCapable while a setter is in the
            // middle of updating it.
            lock (stateLock)
            {
                return new WakeOnApproachFeatureState(featureCapable);
            }
        }

        /// <summary>
        /// Always called from a setter that already holds stateLock; the Monitor lock is
        /// re-entrant, so the FeatureCapable getter can take it again on the same thread.
        /// </summary>
        private void EvaluateFeatureCapableChange(string triggerField)
        {
            bool prevCapable = FeatureCapable;
            // Writes the field directly because FeatureCapable has no setter.
            featureCapable = IsFeatureCapableFromStateChanges();
            // Example: if the battery goes from 100 to 5, observers are notified only when that
            // change alters the computed result; a change that leaves the result the same is
            // silent.
            if (prevCapable != FeatureCapable)
            {
                NotifyOnChange(triggerField);
            }
        }

        // Private
        private readonly object stateLock = new();
        /// <summary>
        /// Starting values until a setter changes them: low-battery wake allowed, battery at 100,
        /// sensor Invalid, INTEL_BIOMETRIC_PRESENCE source, AC power, presence capable and feature
        /// enabled.
        /// </summary>
        private bool wakeOnLowBattery = true;
        private uint? batteryPercentage = 100u;           // Default Battery percentage is 100
        private BiometricPresenceSensor activeSensor = BiometricPresenceSensor.Invalid;
        private SensorSource activeSensorSource = SensorSource.INTEL_BIOMETRIC_PRESENCE;
        private OsPowerSourceChangeEvent.PowerSource? powerState = OsPowerSourceChangeEvent.PowerSource.AC;    // Default to AC
        private bool presenceCapable = true;            // Default to presence capable
        private bool featureEnabled = true;             // Default to the feature being enabled
    }
}
