/*
 * Sorts BiometricPresenceSensor values into vision or non-vision and built-in or external. Only
 * four members count as valid. Any other value, including an unnamed number cast to the enum, is
 * invalid and fails all three kind tests.
 */
namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// Groups the <see cref="BiometricPresenceSensor"/> values by kind.
    /// </summary>
    public static class BiometricPresenceSensorExtensions
    {
        public static bool IsInvalid(this BiometricPresenceSensor sensor) =>
            sensor is not (BiometricPresenceSensor.NonVision or BiometricPresenceSensor.Vision
                or BiometricPresenceSensor.ExternalNonVision or BiometricPresenceSensor.ExternalVision);

        public static bool IsVision(this BiometricPresenceSensor sensor) =>
            sensor is BiometricPresenceSensor.Vision or BiometricPresenceSensor.ExternalVision;

        public static bool IsNonVision(this BiometricPresenceSensor sensor) =>
            sensor is BiometricPresenceSensor.NonVision or BiometricPresenceSensor.ExternalNonVision;

        /// <summary>
        /// Each of the four valid values is exactly one of vision or non-vision, and each is either
        /// external or built-in.
        /// </summary>
        public static bool IsExternalSensor(this BiometricPresenceSensor sensor) =>
            sensor is BiometricPresenceSensor.ExternalNonVision or BiometricPresenceSensor.ExternalVision;
    }
}
