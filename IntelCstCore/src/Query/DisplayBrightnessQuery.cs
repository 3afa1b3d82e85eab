namespace Intel.Cst.Core.Query;

/// <summary>
/// Query for the monitor brightness from the WMI query
/// WmiMonitorBrightness
/// </summary>
/// <param name="clock"></param>
internal class DisplayBrightnessQuery : AbstractQuery
{
    /// <summary>
    /// Constructor for DisplayBrightnessQuery
    /// </summary>
    /// <param name="clock"></param>
    public DisplayBrightnessQuery(Type sourceFeatureType, 
                                  IClock? clock = null) : base(sourceFeatureType, clock)
    {
    }
}
