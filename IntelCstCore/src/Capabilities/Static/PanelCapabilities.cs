namespace Intel.Cst.Core.Capabilities.Static;

/// <summary>
/// The class which encapsulates panel-related capabilities.
/// </summary>
internal class PanelCapabilities
{
    /// <summary>
    /// Gets or sets whether the device panel supports lower refresh rates.
    /// </summary>
    public bool LowRefreshRateCapable { get; set; }

    /// <summary>
    /// Gets or sets whether the device panel supports zero refresh rates.
    /// </summary>
    public bool ZeroRefreshRateCapable { get; set; }

    /// <summary>
    /// Gets or sets whether the device panel supports touch stopping content update.
    /// </summary>
    public bool TouchPauseScanCapable { get; set; }
}
