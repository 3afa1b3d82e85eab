/*
 * Declares the public vocabulary shared by the client SDK and the service. It covers the SDK
 * version string, and enums for commands, errors, responses, events, feature properties, features,
 * requests, payloads and settings scope. It also holds the callback interface for feature results
 * and the human presence states. Version is built once, when SdkVersion is first used, from the
 * three numeric fields, giving "0.8.21"; later assignments to those public fields do not change
 * it. Most enums end with alias members that reuse an earlier member's number, so several names
 * stand for one value and cannot be told apart once converted to a number.
 */
using Newtonsoft.Json;

namespace Intel.Cst.Client
{
    /// <summary>
    /// Version of CST Client SDK
    /// </summary>
    public static class SdkVersion
    {
        /// <summary>
        /// CST Client SDK Major Version
        /// </summary>
        public static int MajorVersion = 0;

        /// <summary>
        /// CST Client SDK Minor Version
        /// </summary>
        public static int MinorVersion = 8;

        /// <summary>
        /// CST Client SDK Revision
        /// </summary>
        public static int Revision = 21;

        /// <summary>
        /// CST Client SDK Version
        /// </summary>
        public static readonly string Version = MajorVersion + "." + MinorVersion + "." + Revision;
    }

    /// <summary>
    /// CST Client SDK Command Type
    /// </summary>
    public enum CommandType
    {
        /// <summary>
        /// Implicit values 0 to 3 follow declaration order, so inserting a member renumbers every
        /// member after it.
        /// </summary>
        set_value,
        get_value,
        set_option,
        get_options
    };

    /// <summary>
    /// CST Client SDK Error Type
    /// </summary>
    public enum ErrorType
    {
        /// <summary>
        /// Success is 0, the default for an uninitialized ErrorType, and is the value Error.None
        /// carries.
        /// </summary>
        Success,
        ServiceStopped,
        EnableError,
        DisableError,
        GetOptionsError,
        SetOptionError,
        ServiceVersionIncompatible,
        BadRequest,
        Unimplemented,
        GetHumanPresenceError,
        FileIOError,
        HelperServiceCommandError,
        GetFeatureCapabilityError,
        ExecuteCommandError,
        CommandNotFoundError,
        IpfUnavailable,
        HelperServiceUnavailable,
        /// <summary>
        /// Aliases from here on share numbers with members above: None is 0 like Success, and
        /// EnableFailed and IAL_EnableFailure equal EnableError. A switch cannot list an alias
        /// beside its target as a separate case, and ToString on a shared value may return any of
        /// its names.
        /// </summary>
        None = Success,
        EnableFailed = EnableError,
        DisableFailed = DisableError,
        IAL_EnableFailure = EnableError,
        IAL_DisableFailure = DisableError,
        /// <summary>
        /// DataUnavailable is CommandNotFoundError and INTERNAL_ERROR is ExecuteCommandError, so a
        /// check for one also matches the other.
        /// </summary>
        DataUnavailable = CommandNotFoundError,
        INTERNAL_ERROR = ExecuteCommandError,
        /// <summary>
        /// This name and the next both resolve to FileIOError, so a settings-write failure and a
        /// config-file access failure cannot be told apart by value.
        /// </summary>
        SETTINGS_FILE_WRITE_ERROR = FileIOError,
        IAL_ConfigFileDisappearedOrInvalidAccessException = FileIOError,
        /// <summary>
        /// IAL_FeatureNotFoundException is BadRequest, which is 7.
        /// </summary>
        IAL_FeatureNotFoundException = BadRequest
    };

    /// <summary>
    /// CST Client SDK Response Type
    /// </summary>
    public enum ResponseType
    {
        /// <summary>
        /// ENABLE_SUCCESS is 0, and the IAL_ names below alias the first two members.
        /// </summary>
        ENABLE_SUCCESS,
        DISABLE_SUCCESS,
        NO_CHANGE,
        UNKNOWN,
        IAL_EnableSuccess = ENABLE_SUCCESS,
        IAL_DisableSuccess = DISABLE_SUCCESS
    };

    /// <summary>
    /// CST Client SDK Event Types
    /// </summary>
    public enum EventType
    {
        /// <summary>
        /// UNKNOWN is 0, so FeatureUnspecified and an unset EventType both mean UNKNOWN.
        /// </summary>
        UNKNOWN,
        EVENT_EXTERNAL_MONITOR,
        EVENT_WAL,
        EVENT_WOA,
        PROXIMITY,
        EVENT_SERVICE_RECOVERED,
        EVENT_ONLOOKER_DETECTED,
        EVENT_SNOOZE_COMPLETE,
        EVENT_ADAPTIVE_DIMMING,
        EVENT_CST_CAPABILITY_CHANGED,
        EVENT_CST_EXTENDED_CAPABILITY_CHANGED,
        EVENT_IPF_STARTED,
        EVENT_BIOMETRIC_SENSOR_STATUS_CHANGED,
        EVENT_HELPER_SERVICE_AVAILABLE,
        EVENT_HUMAN_PRESENCE_CHANGED,
        /// <summary>
        /// Numbering continues without gaps: EVENT_HUMAN_PRESENCE_CHANGED is 14, so these members
        /// run from 15 to 21.
        /// </summary>
        EnablingEventTriggerFailed,
        DisablingEventTriggerFailed,
        PolicyComplianceRequestFailure,
        EnablingContinuousError,
        DisablingContinuousError,
        ComplianceStateChanged,
        RequestFailure,
        FeatureUnspecified = UNKNOWN,
        External_Monitor = EVENT_EXTERNAL_MONITOR,
        WalkAway = EVENT_WAL,
        /// <summary>
        /// WAKE_ON_APPROACH_NOTIFICATION and BiometricPresence both equal EVENT_WOA, which is 3.
        /// </summary>
        WAKE_ON_APPROACH_NOTIFICATION = EVENT_WOA,
        BiometricPresence = EVENT_WOA,
        Proximity = PROXIMITY,
        /// <summary>
        /// FEATURE_ACTIVE shares the value 6 with EVENT_ONLOOKER_DETECTED.
        /// </summary>
        FEATURE_ACTIVE = EVENT_ONLOOKER_DETECTED,
        SNOOZE_COMPLETE = EVENT_SNOOZE_COMPLETE,
        ADAPTIVE_DIMMING = EVENT_ADAPTIVE_DIMMING,
        /// <summary>
        /// PrimaryFeatureCapabilityUpdate and CapabilitiesChanged both map to
        /// EVENT_CST_CAPABILITY_CHANGED, which is 9.
        /// </summary>
        PrimaryFeatureCapabilityUpdate = EVENT_CST_CAPABILITY_CHANGED,
        CapabilitiesChanged = EVENT_CST_CAPABILITY_CHANGED,
        ExtendedFeatureCapabilityUpdate = EVENT_CST_EXTENDED_CAPABILITY_CHANGED,
        Human_Presence_Status = EVENT_HUMAN_PRESENCE_CHANGED
    };

    /// <summary>
    /// CST Client SDK Feature Properties
    /// </summary>
    public enum FeatureProperty
    {
        /// <summary>
        /// Values start at AppName = 0 in declaration order, so EnableWithExtMonitor lands on 12
        /// and FeatureEnabled on 14.
        /// </summary>
        AppName,
        DetectionDelayInterval,
        DimmingInterval,
        DimScreen,
        DimTarget,
        DimWhenOnlookerDetected,
        DisengagedDimWaitTime,
        DisplayOffAfterLock,
        EnableAudioMode,
        EnabledEvents,
        EnableOnBattery,
        EnableOnLowBattery,
        EnableWithExtMonitor,
        FailSafeTimeout,
        FeatureEnabled,
        LockAfterDimInterval,
        LowBatteryRemainingPercentageLimit,
        Misprediction1DimWaitTime,
        Misprediction2DimWaitTime,
        Misprediction3DimWaitTime,
        Misprediction4DimWaitTime,
        MispredictionFaceDetection,
        MispredictionTimeWindow,
        MonitorApp,
        NotPresentDimTarget,
        NotPresentDimWaitTime,
        OnlookerAbsenceWaitInterval,
        PowerRequest,
        PreDimInterval,
        PrivacyEnabled,
        WaitInterval,
        WakeOnLowBattery,
        /// <summary>
        /// These properties come after WakeOnLowBattery; adding a member anywhere above would
        /// renumber them and every alias pointing at them.
        /// </summary>
        LowRefreshRateEnabled,
        ZeroRefreshRateEnabled,
        DisengagedDimTarget,
        CorrelationResetTime,
        ProximityCooldownTime,
        IgnoreHidInput,
        HidActiveDelay,
        TouchPauseScanEnabled,
        UseFaceAttention,
        IgnoreUserPresenceStatus,
        OverrideVideoDimLevel,
        /// <summary>
        /// Feature-specific names collapse onto one generic property. Enable, WALEnabled,
        /// WOAEnabled, EnableTouchPauseScan and AdaptiveDimmingFeatureEnabled are all 14, so the
        /// number alone does not say which feature's name was used.
        /// </summary>
        Enable = FeatureEnabled,
        WALEnabled = FeatureEnabled,
        WOAEnabled = FeatureEnabled,
        EnableTouchPauseScan = FeatureEnabled,
        EnableLockWithExternalMonitor = EnableWithExtMonitor,
        WakeEnableExternalMonitor = EnableWithExtMonitor,
        WakeLowBatteryThreshold = LowBatteryRemainingPercentageLimit,
        WakeOnLowBatteryEnabled = WakeOnLowBattery,
        /// <summary>
        /// TouchPauseScanInterval and UserBasedRefreshRateWaitInterval are both WaitInterval.
        /// </summary>
        TouchPauseScanInterval = WaitInterval,
        UserBasedRefreshRateWaitInterval = WaitInterval,
        /// <summary>
        /// Each AdaptiveDimming-prefixed name aliases the unprefixed property with the same suffix;
        /// for example, AdaptiveDimmingDimTarget equals DimTarget, which is 4.
        /// </summary>
        AdaptiveDimmingFeatureEnabled = FeatureEnabled,
        AdaptiveDimmingEnableWithExternalMonitor = EnableWithExtMonitor,
        AdaptiveDimmingDimTarget = DimTarget,
        AdaptiveDimmingDimmingInterval = DimmingInterval,
        AdaptiveDimmingDisengagedDimTarget = DisengagedDimTarget,
        AdaptiveDimmingDisengagedDimWaitTime = DisengagedDimWaitTime,
        AdaptiveDimmingNotPresentDimTarget = NotPresentDimTarget,
        AdaptiveDimmingNotPresentDimWaitTime = NotPresentDimWaitTime,
        AdaptiveDimmingEnableAudioMode = EnableAudioMode,
        AdaptiveDimmingIgnoreHidInput = IgnoreHidInput,
        AdaptiveDimmingPowerRequest = PowerRequest,
        AdaptiveDimmingLowRefreshRateEnabled = LowRefreshRateEnabled,
        AdaptiveDimmingZeroRefreshRateEnabled = ZeroRefreshRateEnabled,
        AdaptiveDimmingTouchPauseScanEnabled = TouchPauseScanEnabled,
        AdaptiveDimmingMispredictionFaceDetection = MispredictionFaceDetection,
        AdaptiveDimmingMispredictionTimeWindow = MispredictionTimeWindow,
        AdaptiveDimmingMisprediction1DimWaitTime = Misprediction1DimWaitTime,
        AdaptiveDimmingMisprediction2DimWaitTime = Misprediction2DimWaitTime,
        AdaptiveDimmingMisprediction3DimWaitTime = Misprediction3DimWaitTime,
        AdaptiveDimmingMisprediction4DimWaitTime = Misprediction4DimWaitTime
    };

    /// <summary>
    /// CST Client SDK Feature Types
    /// </summary>
    public enum FeatureType
    {
        /// <summary>
        /// Each feature names its settings type through a Settings attribute, and LOCK through
        /// USERBASEDREFRESHRATE take the values 0 to 7.
        /// </summary>
        [Settings(typeof(LockFeatures))]
        LOCK,
        [Settings(typeof(WakeFeatures))]
        WAKE,
        [Settings(typeof(AppFeatures))]
        APPLICATION,
        [Settings(typeof(NoLockOnPresenceFeatures))]
        NOLOCKONPRESENCE,
        [Settings(typeof(AdaptiveDimmingFeatures))]
        ADAPTIVEDIMMING,
        [Settings(typeof(OnlookerDetectionFeatures))]
        ONLOOKERDETECTION,
        [Settings(typeof(TouchPauseScanFeatures))]
        TOUCHPAUSESCAN,
        [Settings(typeof(UserBasedRefreshRateFeatures))]
        USERBASEDREFRESHRATE,
        /// <summary>
        /// Every alias repeats its target's Settings type, so reading the attribute from any name
        /// that shares a value yields the same type.
        /// </summary>
        [Settings(typeof(LockFeatures))] WalkAwayLock = LOCK,
        [Settings(typeof(WakeFeatures))] WakeOnApproach = WAKE,
        [Settings(typeof(WakeFeatures))] WAKE_ON_APPROACH = WAKE,
        [Settings(typeof(AppFeatures))] Application = APPLICATION,
        [Settings(typeof(AppFeatures))] SystemHealth = APPLICATION,
        [Settings(typeof(NoLockOnPresenceFeatures))] NoLockOnPresence = NOLOCKONPRESENCE,
        [Settings(typeof(AdaptiveDimmingFeatures))] AdaptiveDimming = ADAPTIVEDIMMING,
        [Settings(typeof(OnlookerDetectionFeatures))] OnlookerDetection = ONLOOKERDETECTION,
        [Settings(typeof(OnlookerDetectionFeatures))] ONLOOKER_DETECTION = ONLOOKERDETECTION,
        [Settings(typeof(TouchPauseScanFeatures))] TouchPauseScan = TOUCHPAUSESCAN,
        [Settings(typeof(TouchPauseScanFeatures))] TOUCH_PAUSE_SCAN = TOUCHPAUSESCAN,
        [Settings(typeof(UserBasedRefreshRateFeatures))] UserBasedRefreshRate = USERBASEDREFRESHRATE,
        [Settings(typeof(UserBasedRefreshRateFeatures))] AdaptiveRefreshRate = USERBASEDREFRESHRATE
    };

    /// <summary>
    /// CST Client SDK RequestType Types
    /// </summary>
    public enum RequestType
    {
        /// <summary>
        /// ONLOOKER_SNOOZE is 0 and HUMAN_PRESENCE_STATUS is 3, and none of these members has an
        /// alias.
        /// </summary>
        ONLOOKER_SNOOZE,
        FEATURE_CAPABILITY,
        ALL_FEATURE_CAPABILITIES,
        HUMAN_PRESENCE_STATUS
    };

    /// <summary>
    /// CST Client SDK Payload Types
    /// </summary>
    public enum PayloadType
    {
        /// <summary>
        /// Three of these names match enums in this file (FeatureType, FeatureProperty and
        /// SettingsAccessType); PropertyValue is the fourth.
        /// </summary>
        FeatureType,
        FeatureProperty,
        PropertyValue,
        SettingsAccessType
    };

    /// <summary>
    /// CST Client SDK Settings Access Type
    /// </summary>
    public enum SettingsAccessType
    {
        LOCAL, GLOBAL, RESERVED,
        /// <summary>
        /// The mixed-case names and SYSTEM are aliases, and SYSTEM has the same value as GLOBAL,
        /// which is 1.
        /// </summary>
        Local = LOCAL, Global = GLOBAL, Reserved = RESERVED, SYSTEM = GLOBAL
    };

    #region IFeatureCallback

    /// <summary>
    /// CST Feature Callback
    /// </summary>
    public interface IFeatureCallback
    {
        /// <summary>
        /// Receives the ResponseType for a completed feature request, such as ENABLE_SUCCESS or
        /// NO_CHANGE.
        /// </summary>
        void OnSuccess(FeatureType featureType, ResponseType responseType);

        /// <summary>
        /// eventPayload is typed object, so its shape depends on eventType and the receiver has to
        /// cast or parse it.
        /// </summary>
        void OnEvent(FeatureType featureType, EventType eventType, object eventPayload);

        /// <summary>
        /// The Error carries both the ErrorType and a description, which may be null, as it is in
        /// Error.None.
        /// </summary>
        void OnError(FeatureType featureType, Error state);
    }

    #endregion

    #region HumanPresenceStatus Definition

    /// <summary>
    /// NOT_PRESENT through FACE_ENGAGED are 0 to 3, INVALID is 99, and PRESENT is an alias of
    /// ENGAGED, which is 2. HumanPresenceStatusParser accepts only defined values, so 99 parses but
    /// 4 raises a FormatException.
    /// </summary>
    public enum HumanPresenceStatus
    {
	    /// <summary>The user is not present.</summary>
	    NOT_PRESENT,
	    /// <summary>The user is present but is disengaged.</summary>
	    DISENGAGED,
	    /// <summary>The user is present and is engaged.</summary>
	    ENGAGED,
    	/// <summary>The user is present and is engaged with a face.</summary>
	    FACE_ENGAGED,
    	/// <summary>The status is invalid. Check provider details for the specific error.</summary>
    	INVALID = 99,
	    /// <summary>The user is present (and engaged).</summary>
	    PRESENT = ENGAGED
    }

    /// <summary>
    /// Has one member for each of the three status components in HumanPresenceStatusPacket: policy,
    /// sensor and platform.
    /// </summary>
    public enum HumanPresenceStatusType
    {
        POLICY,
        SENSOR,
        PLATFORM
    }

    #endregion //HumanPresenceStatus Definition
}
