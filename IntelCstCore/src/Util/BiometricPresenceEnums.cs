namespace Intel.Cst.Core.Util
{
    #region INNER TYPES

    /// <summary>
    /// Represents the type of presence sensor available on the platform.
    /// </summary>
    /// <remarks>
    /// Used for identifying the specific sensor technology that the presence detection system is utilizing.
    /// This includes various categories such as native, external, non-vision, and vision-based sensors.
    /// </remarks>
    public enum BiometricPresenceSensor : uint
    {
        /// <summary>
        /// The first four values are 0 to 3 in order of declaration. Invalid is set apart on
        /// purpose.
        /// </summary>
        NonVision,

        Vision,

        ExternalNonVision,

        ExternalVision,

        /// <summary>
        /// Invalid is far from the real sensor values, so adding a sensor type does not collide
        /// with it.
        /// </summary>
        Invalid = 0x63
    }


    /// <summary>
    /// Represents the possible states of the presence sensor in the biometric presence sensing system.
    /// </summary>
    /// <remarks>
    /// This enumeration is used to indicate the current status of the presence sensor, 
    /// describing whether it is ready, initializing, experiencing errors, or not available due to various reasons.
    /// </remarks>
    public enum BiometricPresenceSensorStatus : uint
    {
        /// <summary>
        /// Values are fixed explicitly because they are matched against sensor state codes. Do not
        /// renumber them.
        /// </summary>
        SENSOR_STATE_READY = 0,

        SENSOR_STATE_NOT_AVAILABLE = 1,

        SENSOR_STATE_NO_DATA = 2,

        SENSOR_STATE_INITIALIZING = 3,

        SENSOR_STATE_ACCESS_DENIED = 4,

        SENSOR_STATE_ERROR = 5
    }

    #endregion
}
