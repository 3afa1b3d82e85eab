using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;

namespace Intel.Cst.Core.Feature.Components
{
    internal partial class WakeOnApproachFeatureState
    {
        private uint lowBatteryRemainingPercentageLimit;

        /// <summary>
        /// On battery with WakeOnLowBattery off, waking is capable only at or above this level.
        /// </summary>
        public uint LowBatteryRemainingPercentageLimit
        {
            get
            {
                lock (stateLock)
                {
                    return lowBatteryRemainingPercentageLimit;
                }
            }
            set
            {
                lock (stateLock)
                {
                    if (lowBatteryRemainingPercentageLimit != value)
                    {
                        lowBatteryRemainingPercentageLimit = value;
                        EvaluateFeatureCapableChange(nameof(LowBatteryRemainingPercentageLimit));
                    }
                }
            }
        }

        /// <summary>
        /// Capable when presence sensing is available, the feature is enabled, the sensor comes from
        /// the biometric presence source and is not an external one, and on battery either
        /// WakeOnLowBattery is on or the battery is at or above the limit.
        /// </summary>
        private bool IsFeatureCapableFromStateChanges()
        {
            bool batteryOk = powerState != OsPowerSourceChangeEvent.PowerSource.DC || wakeOnLowBattery ||
                batteryPercentage >= lowBatteryRemainingPercentageLimit;
            return presenceCapable && featureEnabled &&
                activeSensorSource == SensorSource.INTEL_BIOMETRIC_PRESENCE &&
                !activeSensor.IsExternalSensor() && batteryOk;
        }
    }
}
