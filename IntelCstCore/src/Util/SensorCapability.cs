namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// Sensor type, face identity support and the source that reported them. Compared by value, so
    /// a repeated report is no change.
    /// </summary>
    public record SensorCapability
    {
        public BiometricPresenceSensor SensorType { get; set; } = BiometricPresenceSensor.Invalid;
        public bool FaceIdSupported { get; set; }
        public bool FaceIdEnrolled { get; set; }
        public SensorSource Source { get; set; }
    }
}
