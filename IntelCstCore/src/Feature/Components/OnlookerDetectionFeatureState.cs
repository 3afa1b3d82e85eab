/*
 * Holds the onlooker detection status behind one lock and tells observers when it changes. Every
 * property reads and writes its field under stateLock, and setters act only when the new value
 * differs. Sensor, snooze, onlooker, face ID and attention changes notify directly. Battery, power
 * source, external sensor and the low-battery option instead feed the derived FeatureCapable flag,
 * which IsFeatureCapableFromStateChanges recomputes and which is announced only when it flips.
 * SensorStatus does both. GetCopy returns a snapshot of the six status values.
 */
using Intel.Cst.Core.Util;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Client;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Feature.Components
{
    partial class OnlookerDetectionFeatureState : BaseFeatureState
    {
        /// <summary>
        /// A single monitor guards every field below; Monitor locks are reentrant, so
        /// EvaluateFeatureCapableChange can read FeatureCapable, which locks again, while a setter
        /// already holds the lock.
        /// </summary>
        private readonly object stateLock = new object();

        private bool featureCapable;
        private OnlookerSensorStatus sensorStatus;
        private bool snoozeActive;
        private bool onlookerDetected;

        public override FeatureType SourceFeatureType
        {
            get => FeatureType.ONLOOKER_DETECTION;
        }

        [ExtendedStatusMember]
        public Util.OnlookerSensorStatus SensorStatus
        {
            get
            {
                lock (stateLock)
                {
                    return sensorStatus;
                }
            }
            set
            {
                lock (stateLock)
                {
                    if (sensorStatus != value)
                    {
                        sensorStatus = value;

                        // A sensor status change always notifies observers, and it also notifies
                        // with FeatureCapable as the trigger if the derived capability flips, so
                        // one assignment can raise two notifications.
                        EvaluateFeatureCapableChange(nameof(FeatureCapable));

                        NotifyOnChange();
                    }
                }
            }
        }

        /// <summary>
        /// There is no setter: the value changes only through EvaluateFeatureCapableChange or the
        /// private copy constructor.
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

        [ExtendedStatusMember]
        public bool SnoozeActive
        {
            get
            {
                lock (stateLock)
                {
                    return snoozeActive;
                }
            }
            set
            {
                lock (stateLock)
                {
                    if (snoozeActive != value)
                    {
                        snoozeActive = value;
                        NotifyOnChange();
                    }
                }
            }
        }

        [ExtendedStatusMember]
        public bool OnlookerDetected
        {
            get
            {
                lock (stateLock)
                {
                    return onlookerDetected;
                }
            }
            set
            {
                lock (stateLock)
                {
                    if (onlookerDetected != value)
                    {
                        onlookerDetected = value;
                        NotifyOnChange();
                    }
                }
            }
        }

        /// <summary>
        /// Starts at 0 rather than null; because the comparison is on uint?, assigning null after 0
        /// counts as a change and triggers re-evaluation.
        /// </summary>
        private uint? batteryPercentage = 0;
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
                        // The battery, power source, external sensor and low-battery setters never
                        // call NotifyOnChange themselves; observers hear of these changes only
                        // when FeatureCapable flips.
                        EvaluateFeatureCapableChange(nameof(BatteryPercentage));
                    }
                }
            }
        }

        /// <summary>
        /// Starts as AC before any power source value is assigned.
        /// </summary>
        private OsPowerSourceChangeEvent.PowerSource? powerState = OsPowerSourceChangeEvent.PowerSource.AC;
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

        private bool externalSensorActive = false;
        public bool ExternalSensorActive
        {
            get
            {
                lock (stateLock)
                {
                    return externalSensorActive;
                }
            }
            set
            {
                lock (stateLock)
                {
                    if (externalSensorActive != value)
                    {
                        externalSensorActive = value;
                        EvaluateFeatureCapableChange(nameof(ExternalSensorActive));
                    }
                }
            }
        }

        private bool faceIdCapable;
        [ExtendedStatusMember]
        public bool FaceIdCapable
        {
            get
            {
                lock (stateLock)
                {
                    return faceIdCapable;
                }
            }
            set
            {
                lock (stateLock)
                {
                    if (faceIdCapable != value)
                    {
                        faceIdCapable = value;
                        NotifyOnChange();
                    }
                }
            }
        }

        private bool attentionCapable;
        [ExtendedStatusMember]
        public bool AttentionCapable
        {
            get
            {
                lock (stateLock)
                {
                    return attentionCapable;
                }
            }
            set
            {
                lock (stateLock)
                {
                    if (attentionCapable != value)
                    {
                        attentionCapable = value;
                        NotifyOnChange();
                    }
                }
            }
        }

        public OnlookerDetectionFeatureState(ILoggerFactory? loggerFactory, Func<Task> notifyObservers)
            : base(loggerFactory?.CreateLogger<OnlookerDetectionFeatureState>(), notifyObservers)
        { }

        /// <summary>
        /// Starts true, so the low-battery option is on until it is set otherwise.
        /// </summary>
        private bool enableOnLowBattery = true;
        /// <summary>
        /// Snapshot constructor used by GetCopy; it passes a null logger and a null callback to the
        /// base, so the copy has no observers of its own.
        /// </summary>
        private OnlookerDetectionFeatureState(
            bool featureCapable,
            OnlookerSensorStatus sensorStatus,
            bool snoozeActive,
            bool onlookerDetected,
            bool faceIdCapable,
            bool attentionCapable) : base(null, null)
        {
            this.featureCapable = featureCapable;
            this.sensorStatus = sensorStatus;
            this.snoozeActive = snoozeActive;
            this.onlookerDetected = onlookerDetected;
            this.faceIdCapable = faceIdCapable;
            this.attentionCapable = attentionCapable;
        }

        /// <summary>
        /// Must run with stateLock held, since it writes featureCapable directly; triggerField
        /// names the input that caused the re-evaluation and is passed to NotifyOnChange only when
        /// capability actually changes.
        /// </summary>
        private void EvaluateFeatureCapableChange(string triggerField)
        {
            // Snapshot taken before recomputing, e.g. false before and true after a power change
            // raises one notification tagged PowerState, while true before and true after raises
            // none.
            var previousCapable = FeatureCapable;

            featureCapable = IsFeatureCapableFromStateChanges();

            if (previousCapable != FeatureCapable)
            {
                NotifyOnChange(triggerField);
            }
        }

        public bool EnableOnLowBattery
        {
            get
            {
                lock (stateLock)
                {
                    return enableOnLowBattery;
                }
            }
            set
            {
                lock (stateLock)
                {
                    if (enableOnLowBattery != value)
                    {
                        enableOnLowBattery = value;
                        EvaluateFeatureCapableChange(nameof(EnableOnLowBattery));
                    }
                }
            }
        }

        /// <summary>
        /// Taken under stateLock so the six values come from one consistent moment rather than a
        /// mix from before and after a concurrent setter.
        /// </summary>
        public override IFeatureState GetCopy()
        {
            lock (stateLock)
            {
                return new OnlookerDetectionFeatureState(
                    featureCapable,
                    sensorStatus,
                    snoozeActive,
                    onlookerDetected,
                    faceIdCapable,
                    attentionCapable);
            }
        }
    }
}
