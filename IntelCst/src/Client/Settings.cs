using System.Collections.Generic;
using Newtonsoft.Json;

namespace Intel.Cst.Client
{
    /// <summary>
    /// Used by client to set the settingsClass for each featureType
    /// </summary>
    internal class SettingsAttribute : System.Attribute
    {
        /// <summary>
        /// The type GetOptions deserializes into for the feature this attribute is placed on; it
        /// must derive from FeatureSetting or the cast in GetOptions fails.
        /// </summary>
        public System.Type SettingsClass { get; private set; }

        public SettingsAttribute(System.Type settingsClass)
        {
            SettingsClass = settingsClass;
        }
    }

    /// <summary>
    /// Common marker type.
    /// </summary>
    public class FeatureSetting
    {

    }

    #region Feature Settings
    /// <summary>
    /// WAL Feature Setting object
    /// </summary>
    [JsonObject(ItemRequired = Required.Always)]
    public class LockFeatures : FeatureSetting
    {
        /// <summary>
        /// Desired functional state for the WAL feature.
        /// </summary>
        public bool WALEnabled;
        /// <summary>
        /// Interval at which predim monitoring (primarily FaceDetection) is evaluated.
        /// </summary>
        public int PreDimInterval;
        /// <summary>
        /// Interval at which dimming ramp will transition from EngagedDim to NotPresentDim
        /// </summary>
        public int DimmingInterval;
        /// <summary>
        /// Ambient display target during NotPresentDim - specified on a scale of 0-100 (inverse of relative UI Brightness).
        /// </summary>
        public int NotPresentDimTarget;
        /// <summary>
        /// Time after peak dim before lock is triggered if configured to do so.
        /// </summary>
        public int LockAfterDimInterval;
        /// <summary>
        /// Initial wait interval (before trusted lock capable configuration, vs trusted lock incapable config)
        /// Used to allow auth providers and other processes to initialize.
        /// </summary>
        public int WaitInterval;
        /// <summary>
        /// Dim screen during automatic not present lock
        /// </summary>
        public bool DimScreen;
        /// <summary>
        /// Enable automatic lock with external monitor (containing ambient light sensor)
        /// attached.
        /// </summary>
        public bool EnableLockWithExternalMonitor;
        public bool PowerRequest;
        /// <summary>
        /// Turn off display after lock (PnP will still be enabled)
        /// </summary>
        public bool DisplayOffAfterLock;
        /// <summary>
        /// Enable audio mode. Inhibits power state transitions when there is an output audio stream present.
        /// PnP events (i.e. locked by user) can transition in only cnective standby or s0i3 (sleep)
        /// </summary>
        public bool EnableAudioMode;
    }
    /// <summary>
    /// WOA Feature Setting object
    /// </summary>
    [JsonObject(ItemRequired = Required.Always)]
    public class WakeFeatures : FeatureSetting
    {
        /// <summary>
        /// Desired functional state for the WOA feature.
        /// </summary>
        public bool WOAEnabled;
        /// <summary>
        /// Enable dimming/locking/etc when system is destined to enter connected standby due to battery levels.
        /// </summary>
        public bool WakeOnLowBattery;
        /// <summary>
        /// Enables Wake on Approach behavior when external monitor (constaining an ambient light sensor)
        /// is connected to the platform.
        /// </summary>
        public bool EnableWakeWithExternalMonitor;
        /// <summary>
        /// Expected battery level, in percent, before Windows enters connected standby.
        /// Used in conjunction with wakeOnLowBattery feature property.
        /// </summary>
        public int LowBatteryRemainingPercentageLimit;
    }
    /// <summary>
    /// Every field is required, so a reply lacking any of them fails to deserialize.
    /// </summary>
    [JsonObject(ItemRequired = Required.Always)]
    public class NoLockOnPresenceFeatures : FeatureSetting
    {
        public bool NLoPEnabled;
        public int WaitInterval;
        public bool EnableNLoPWithExternalMonitor;
        public bool EnableOnBattery;
        public int LowBatteryRemainingPercentageLimit;
        public int FailSafeTimeout;
    }
    /// <summary>
    /// Without ItemRequired, only the Always fields must be present; AllowNull fields must appear
    /// but may be null, and the versioned ints default to 0 when an older backend omits them.
    /// </summary>
    public class AppFeatures : FeatureSetting
    {
        [JsonProperty(Required = Required.Always)]
        public bool MonitorApp;
        [JsonProperty(Required = Required.AllowNull)]
        public string AppName;
        [JsonProperty(Required = Required.AllowNull)]
        public List<string> EnabledEvents;
        [JsonProperty(Required = Required.Always)]
        public bool PrivacyEnabled;

        /// <summary>
        /// Required.Default lets replies from backends older than this version leave the field out.
        /// </summary>
        [MinSdkVersion("0.8.4")]
        [JsonProperty(Required = Required.Default)]
        public int CorrelationResetTime;

        [MinSdkVersion("0.8.12")]
        [JsonProperty(Required = Required.Default)]
        public int ProximityCooldownTime;

        [MinSdkVersion("0.8.16")]
        [JsonProperty(Required = Required.Default)]
        public int HidActiveDelay;
    }

    /// <summary>
    /// Adaptive Dimming feature settings
    /// </summary>
    [JsonObject(ItemRequired = Required.Always)]
    public class AdaptiveDimmingFeatures : FeatureSetting
    {
        public bool ADEnabled;

        /// <summary>
        /// Still required by the class-level ItemRequired despite the version tag, so a backend
        /// that omits the field fails deserialization.
        /// </summary>
        [MinSdkVersion("0.8.3")]
        public bool ZeroRefreshRateEnabled;

        [MinSdkVersion("0.8.3")]
        public bool LowRefreshRateEnabled;

        /// <summary>
        /// Explicitly made optional, overriding the class-level Always rule for older backends.
        /// </summary>
        [MinSdkVersion("0.8.17")]
        [JsonProperty(Required = Required.Default)]
        public bool TouchPauseScanEnabled;

        [MinSdkVersion("0.8.14")]
        [JsonProperty(Required = Required.Default)]
        public bool IgnoreHidInput;

        public bool PowerRequest;
        public bool EnableAudioMode;
        public bool EnableAdaptiveDimmingWithExternalMonitor;
        public int DisengagedDimWaitTime;
        public int NotPresentDimWaitTime;
        public bool MispredictionFaceDetection;
        public int MispredictionTimeWindow;
        public int Misprediction1DimWaitTime;
        public int Misprediction2DimWaitTime;
        public int Misprediction3DimWaitTime;
        public int Misprediction4DimWaitTime;
        public int DimmingInterval;
        public int DimTarget;

        [MinSdkVersion("0.8.3")]
        public int DisengagedDimTarget;

        [MinSdkVersion("0.8.3")]
        public int NotPresentDimTarget;
    }

    /// <summary>
    /// Onlooker Detection feature settings
    /// </summary>
    [JsonObject(ItemRequired = Required.Always)]
    public class OnlookerDetectionFeatures : FeatureSetting
    {
        /// <summary>
        /// Enables the feature.
        /// </summary>
        public bool OnlookerDetectionEnabled;
        /// <summary>
        /// Allow the feature to run when an external monitor is connected.
        /// </summary>
        public bool EnableOnlookerDetectionWithExternalMonitor;
        /// <summary>
        /// How long to wait after an onlooker has arrived to dim a device.
        /// </summary>
        public int DetectionDelayInterval;
        /// <summary>
        /// Enables dimming the screen when an onlooker is detected.
        /// </summary>
        public bool DimWhenOnlookerDetected;
        /// <summary>
        /// Deprecated. May be removed in future SDK versions.
        /// </summary>
        public int DimmingInterval;
        /// <summary>
        /// The ambient display target to dim the display.
        /// </summary>
        public int DimTarget;
        /// <summary>
        /// Enable the feature to run when the system is using battery.
        /// </summary>
        public bool EnableOnLowBattery;
        /// <summary>
        /// If the system is on battery and lower than this setting, the feature is disabled.
        /// </summary>
        public int LowBatteryRemainingPercentageLimit;
        /// <summary>
        /// How long to wait after user presence is no longer detected before switching to not present/lock screen.
        /// </summary>
        public int OnlookerAbsenceWaitInterval;

        [MinSdkVersion("0.8.18")]
        [JsonProperty(Required = Required.Default)]
        public bool UseFaceAttention;
    }

    /// <summary>
    /// Based on HID input, stop the webcam from scanning for a period of time.
    /// </summary>
    public class TouchPauseScanFeatures : FeatureSetting
    {
        /// <summary>
        /// Enable or disable touch pause scan.
        /// </summary>
        [MinSdkVersion("0.8.18")]
        public bool TouchPauseScanEnabled;
        /// <summary>
        /// Time to reset the scan pause.
        /// </summary>
        [MinSdkVersion("0.8.21")]
        public int WaitInterval;
    }

    /// <summary>
    /// Enable either low refresh rate, zero refresh rate, or both.
    /// Depends on the user scenario.
    /// </summary>
    public class UserBasedRefreshRateFeatures : FeatureSetting
    {
        /// <summary>
        /// Enable low refresh rates in user scenarios.
        /// </summary>
        [MinSdkVersion("0.8.18")]
        public bool LowRefreshRateEnabled;

        /// <summary>
        /// Enable zero refresh rates in user scenarios.
        /// </summary>
        [MinSdkVersion("0.8.18")]
        public bool ZeroRefreshRateEnabled;

        /// <summary>
        /// Specify whether zero refresh rate should also consider if the user disengages. May be deprecated.
        /// </summary>
        [MinSdkVersion("0.8.19")]
        public bool IgnoreUserPresenceStatus;

        /// <summary>
        /// Specify whether to dim the screen when zero refresh rate is triggered. May be deprecated.
        /// </summary>
        [MinSdkVersion("0.8.19")]
        public bool OverrideVideoDimLevel;

        /// <summary>
        /// Amount of time to wait before zero refresh rate can be enabled after it's disabled.
        /// </summary>
        [MinSdkVersion("0.8.21")]
        public int WaitInterval;
    }
    #endregion
}
