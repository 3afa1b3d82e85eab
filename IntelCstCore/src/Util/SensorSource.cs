/*
 * Names where sensor data comes from, with UNKNOWN as the zero default.
 */
namespace Intel.Cst.Core.Util
{
    public enum SensorSource
    {
        UNKNOWN,
        INTEL_BIOMETRIC_PRESENCE,
        OS_HUMAN_PRESENCE
    }
}
