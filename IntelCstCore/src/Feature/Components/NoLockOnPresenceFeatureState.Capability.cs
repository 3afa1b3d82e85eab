using Intel.Cst.Core.SensorEvent;

namespace Intel.Cst.Core.Feature.Components;

internal partial class NoLockOnPresenceFeatureState
{
    private uint lowBatteryRemainingPercentageLimit;

    /// <summary>
    /// On battery with EnableOnBattery off, the feature is capable only at or above this level.
    /// </summary>
    public uint LowBatteryRemainingPercentageLimit
    {
        get { lock (stateLock) { return this.lowBatteryRemainingPercentageLimit; } }
        set { lock (stateLock)
            {
                if (this.lowBatteryRemainingPercentageLimit != value)
                {
                    this.lowBatteryRemainingPercentageLimit = value;
                    this.EvaluateFeatureCapableChange(nameof(LowBatteryRemainingPercentageLimit));
                }
            }
        }
    }

    /// <summary>
    /// Capable when presence sensing is available, the feature is enabled, a presence level is
    /// known, and on battery either EnableOnBattery is on or the battery is at or above the limit.
    /// </summary>
    private bool IsFeatureCapableFromStateChanges()
    {
        bool batteryOk = this.powerState != OsPowerSourceChangeEvent.PowerSource.DC || this.enableOnBattery ||
            this.batteryPercentage >= this.lowBatteryRemainingPercentageLimit;
        return this.presenceCapable && this.featureEnabled &&
            this.currentCombinedPresenceLevel != HumanPresenceEvent.PresenceLevel.Invalid && batteryOk;
    }
}
