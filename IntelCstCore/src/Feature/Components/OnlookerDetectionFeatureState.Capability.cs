using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;

namespace Intel.Cst.Core.Feature.Components
{
    partial class OnlookerDetectionFeatureState
    {
        private uint lowBatteryRemainingPercentageLimit;

        /// <summary>
        /// On battery with EnableOnLowBattery off, the feature is capable only at or above this
        /// level.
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
        /// Capable when the onlooker sensor is valid, no external sensor is in use, and on battery
        /// either EnableOnLowBattery is on or the battery is at or above the limit.
        /// </summary>
        private bool IsFeatureCapableFromStateChanges()
        {
            bool batteryOk = powerState != OsPowerSourceChangeEvent.PowerSource.DC || enableOnLowBattery ||
                batteryPercentage >= lowBatteryRemainingPercentageLimit;
            return sensorStatus == OnlookerSensorStatus.Valid && !externalSensorActive && batteryOk;
        }
    }
}
