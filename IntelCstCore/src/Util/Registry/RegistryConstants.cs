/*
 * Holds registry constants: two full key paths, one per-user under HKEY_CURRENT_USER and one under
 * the machine's service Parameters key. It also holds the value names for log level, application
 * version, settings overwrite, face ID and human-presence options.
 */
namespace Intel.Cst.Core.Util.Registry
{
    public static class RegistryConstants
    {
        public const string CST_SERVICE_REGISTRY_PATH = @"HKEY_CURRENT_USER\Software\Intel\IntelCstService\";
        public const string CST_SERVICE_INF_REGISTRY_PATH = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\IntelCstService\Parameters";
        public const string LOG_LEVEL_OVERRIDE_KEY = "LogLevelOverride";
        public const string CST_APPLICATION_VERSION_KEY = "CstApplicationVersion";
        public const string OVERWRITE_SETTINGS_FILE_KEY = "OverWriteSettingsFile";
        public const string FACE_ID_DISABLE = "FaceIdDisable";
        public const string HUP_CONFLICT_DETECTION_KEY = "AllowOsHumanPresenceConflictDetection";
        public const string HUP_SENSOR_ENABLED_KEY = "IsHupSensorSupported";
    }
}
