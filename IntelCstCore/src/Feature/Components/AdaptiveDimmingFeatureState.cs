using System;
using System.Threading.Tasks;
using static Intel.Cst.Core.SensorEvent.HumanPresenceEvent;
using Intel.Cst.Core.Util;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Feature.Components
{
    using Intel.Cst.Client;

    /// <summary>
    /// The state of the adaptive dimming feature.
    /// </summary>
    internal class AdaptiveDimmingFeatureState : BaseFeatureState
    {
        /// <summary>
        /// One lock guards every field here, so each getter, each setter and GetCopy sees a
        /// consistent set of values. FeatureCapable reads three fields under it.
        /// </summary>
        private readonly object stateLock = new ();

        /// <summary>
        /// Currently active biometric presence sensor
        /// </summary>
        private BiometricPresenceSensor activeSensor;

        /// <summary>
        /// Gets the source feature that this state belongs to.
        /// </summary>
        public override FeatureType SourceFeatureType => FeatureType.AdaptiveDimming;

        /// <summary>
        /// Checks if the FeatureCapable property has been updated depending on the trigger field.
        /// </summary>
        /// <param name="triggerField">Field that was filled with currently published message.</param>
        /// <param name="previous">FeatureCapable value that existed before the latest published message.</param>
        private void CheckFeatureCapableChange(string triggerField, bool previous)
        {
            // Only a flip of the derived FeatureCapable value is reported, so a change to an input
            // that leaves capability as it was sends no notification. The trigger field name goes
            // out with it.
            if (previous != this.FeatureCapable)
            {
                NotifyOnChange(triggerField);
            }
        }

        /// <summary>
        /// Number of Attention Presence incorrect predictions
        /// </summary>
        [ExtendedStatusMember]
        public int MispredictionCount
        {
            get { lock (stateLock) { return mispredictionCount; } }
            // A notification is raised only when the value actually changes, so writing the same
            // count again is silent.
            set { lock (stateLock) { if (mispredictionCount != value) { mispredictionCount = value; NotifyOnChange(nameof(MispredictionCount)); } } }
        }
        /// <summary>
        /// Indicates whether the current system is Adaptive Dimming-capable.
        /// </summary>
        public bool AttentionCapable
        {
            get { lock (stateLock) { return attentionCapable; } }
            // FeatureCapable is read before the field changes, so the comparison afterwards shows
            // whether this write flipped the derived value. Observers hear about FeatureCapable,
            // not about AttentionCapable on its own.
            set { lock (stateLock) { if (attentionCapable != value) { var oldFeatureCapable = FeatureCapable; attentionCapable = value; CheckFeatureCapableChange(nameof(AttentionCapable), oldFeatureCapable); } } }
        }
        [ExtendedStatusMember]
        public bool AdaptiveDimmingActive
        {
            get { lock (stateLock) { return adaptiveDimmingActive; } }
            set { lock (stateLock) { if (adaptiveDimmingActive != value) { adaptiveDimmingActive = value; NotifyOnChange(nameof(AdaptiveDimmingActive)); } } }
        }

        [ExtendedStatusMember]
        public bool LowRefreshRateCapable
        {
            get { lock (stateLock) { return lowRefreshRateCapable; } }
            set { lock (stateLock) { if (lowRefreshRateCapable != value) { lowRefreshRateCapable = value; NotifyOnChange(nameof(LowRefreshRateCapable)); } } }
        }

        [ExtendedStatusMember]
        public bool ZeroRefreshRateCapable
        {
            get { lock (stateLock) { return zeroRefreshRateCapable; } }
            set { lock (stateLock) { if (zeroRefreshRateCapable != value) { zeroRefreshRateCapable = value; NotifyOnChange(nameof(ZeroRefreshRateCapable)); } } }
        }

        [ExtendedStatusMember]
        public bool TouchPauseScanCapable
        {
            get { lock (stateLock) { return touchPauseScanCapable; } }
            set { lock (stateLock) { if (touchPauseScanCapable != value) { touchPauseScanCapable = value; NotifyOnChange(nameof(TouchPauseScanCapable)); } } }
        }

        /// <summary>
        /// Starts as (Invalid, Invalid, false). FeatureCapable is true only once the chosen element
        /// holds a nonzero level.
        /// </summary>
        public (PresenceLevel, PresenceLevel, bool) LastPresenceLevel
        {
            get { lock (stateLock) { return lastPresenceLevel; } }
            set
            {
                lock (stateLock)
                {
                    var oldLastPresenceLevel = lastPresenceLevel;
                    var newLastPresenceLevel = value;

                    // All three tuple parts are compared, so a change only in the bool part still
                    // counts as a change and leads to a capability check.
                    if ((oldLastPresenceLevel.Item1 != newLastPresenceLevel.Item1) ||
                        (oldLastPresenceLevel.Item2 != newLastPresenceLevel.Item2) ||
                        (oldLastPresenceLevel.Item3 != newLastPresenceLevel.Item3))
                    {
                        // The capability must be taken before the tuple is replaced. If it were
                        // taken after, the old and new values would always match and no change
                        // would ever be reported.
                        var oldFeatureCapable = FeatureCapable;
                        lastPresenceLevel = value;
                        // Only a flip of FeatureCapable is reported here. A new presence level
                        // that leaves capability unchanged updates the field without telling
                        // observers.
                        CheckFeatureCapableChange(nameof(LastPresenceLevel), oldFeatureCapable);
                    }
                }
            }
        }

        public BiometricPresenceSensor ActiveSensor
        {
            get { lock (stateLock) { return activeSensor; } }
            // Changing the sensor does not feed into FeatureCapable as it is computed here. The
            // check runs anyway, so this setter on its own never produces a notification.
            set { lock (stateLock) { if (activeSensor != value) { var oldFeatureCapable = FeatureCapable; activeSensor = value; CheckFeatureCapableChange(nameof(ActiveSensor), oldFeatureCapable); } } }
        }

        public bool IgnoreHidInput
        {
            get { lock (stateLock) { return ignoreHidInput; } }
            // This flag decides which presence reading FeatureCapable uses, so toggling it can
            // flip capability even when neither reading changes.
            set { lock (stateLock) { if (ignoreHidInput != value) { var oldFeatureCapable = FeatureCapable; ignoreHidInput = value; CheckFeatureCapableChange(nameof(IgnoreHidInput), oldFeatureCapable); } } }
        }

        /// <summary>
        /// Indicates whether the feature is capable.
        /// </summary>
        [PrimaryStatusMember]
        public bool FeatureCapable
        {
            // Capability needs attention support and a nonzero presence level from one of the two
            // readings: Item1 when HID input is ignored, otherwise Item2. For example,
            // attentionCapable true, ignoreHidInput false and Item2 of 0 gives false, whatever
            // Item1 holds.
            get { lock (stateLock) { return attentionCapable && (ignoreHidInput ? lastPresenceLevel.Item1 : lastPresenceLevel.Item2) != 0; } }
        }

        /// <summary>
        /// Number of Attention Presence incorrect predictions
        /// </summary>
        private int mispredictionCount;

        /// <summary>
        /// true if system supports Attention Capability, false otherwise.
        /// </summary>
        private bool attentionCapable;

        /// <summary>
        /// true if Adaptive dimming is being used, false otherwise.
        /// </summary>
        private bool adaptiveDimmingActive;

        /// <summary>
        /// true if system can sense attention using a 1 - 30Hz refresh rate, false otherwise.
        /// </summary>
        private bool lowRefreshRateCapable;

        /// <summary>
        /// true if system can sense attention using a 0Hz refresh rate, false otherwise.
        /// </summary>
        private bool zeroRefreshRateCapable;

        /// <summary>
        /// Indicates that user presence is being detected by the Smart Audio Client hardware.
        /// </summary>
        private (PresenceLevel, PresenceLevel, bool) lastPresenceLevel = (PresenceLevel.Invalid, PresenceLevel.Invalid, false);

        /// <summary>
        /// Smart Audio supports the capability to gate HID input. When the CST sends the
        /// feature capable info to the Smart Audio Client hardware, hardware decides whether to process the input data
        /// or not. When the feature capable is false, meaning the user is not detected, input data processing is stopped.
        /// </summary>
        private bool ignoreHidInput;

        /// <summary>
        /// True if this system is Touch Pause Scan capable.
        /// </summary>
        private bool touchPauseScanCapable;

        /// <summary>
        /// Initializes a new instance of the <see cref="AdaptiveDimmingFeatureState"/> class.
        /// </summary>
        /// <param name="loggerFactory">Logger factory.</param>
        /// <param name="notifyObservers">Optional notify observers to use.</param>
        public AdaptiveDimmingFeatureState(ILoggerFactory loggerFactory, Func<Task> notifyObservers)
        : base(loggerFactory?.CreateLogger<AdaptiveDimmingFeatureState>(), notifyObservers)
        {
        }

        /// <summary>
        /// Used only by GetCopy. It passes null for the logger and the notifier and assigns the
        /// fields directly, so building the snapshot raises no notifications.
        /// </summary>
        private AdaptiveDimmingFeatureState(BiometricPresenceSensor activeSensor, bool adaptiveDimmingActive, int mispredictionCount, bool attentionCapable, bool lowRefreshRateCapable, bool zeroRefreshRateCapable, bool touchPauseScanCapable, (PresenceLevel, PresenceLevel, bool) lastPresenceLevel, bool ignoreHidInput)
        : base(null, null)
        {
            this.activeSensor = activeSensor;
            this.adaptiveDimmingActive = adaptiveDimmingActive;
            this.mispredictionCount = mispredictionCount;
            this.attentionCapable = attentionCapable;
            this.lowRefreshRateCapable = lowRefreshRateCapable;
            this.zeroRefreshRateCapable = zeroRefreshRateCapable;
            this.touchPauseScanCapable = touchPauseScanCapable;
            this.lastPresenceLevel = lastPresenceLevel;
            this.ignoreHidInput = ignoreHidInput;
        }

        /// <summary>
        /// Gets a copy of the adaptive dimming state.
        /// </summary>
        /// <returns>A copy of the feature state.</returns>
        public override IFeatureState GetCopy()
        {
            // The copy is taken under the same lock the setters use, so it never holds half of a
            // concurrent update.
            lock (stateLock)
            {
                return new AdaptiveDimmingFeatureState(activeSensor, adaptiveDimmingActive, mispredictionCount, attentionCapable, lowRefreshRateCapable, zeroRefreshRateCapable, touchPauseScanCapable, lastPresenceLevel, ignoreHidInput);
            }
        }
    }
}
