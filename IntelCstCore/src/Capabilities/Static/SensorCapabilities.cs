namespace Intel.Cst.Core.Capabilities.Static;

/// <summary>
/// The class which encapsulates sensor-related capabilities.
/// </summary>
internal class SensorCapabilities
{
    /// <summary>
    /// Gets or sets whether the device is vision capable.
    /// </summary>
    public bool VisionCapable { get; set; } = true;

    /// <summary>
    /// Gets or sets whether the device is presence capable.
    /// </summary>
    public bool PresenceCapable { get; set; } = true;
}
