namespace Intel.Cst.Core.QueryHandler;

internal partial class DisplayBrightnessQueryHandlerLinux
{
    /// <summary>
    /// The kernel's backlight class; CST_BACKLIGHT_DIRECTORY points it elsewhere on a machine
    /// without a panel.
    /// </summary>
    private static readonly string BACKLIGHT_DIRECTORY =
        Environment.GetEnvironmentVariable("CST_BACKLIGHT_DIRECTORY") ?? "/sys/class/backlight";

    /// <summary>
    /// Reads the first backlight device as a percentage of its maximum, as the WMI query gives it on
    /// Windows. Without a backlight device it throws, like WMI without a monitor object would not.
    /// </summary>
    private static async ValueTask<int> GetCurrentMonitorBrightness()
    {
        string device = Directory.GetDirectories(BACKLIGHT_DIRECTORY).Order().FirstOrDefault()
            ?? throw new InvalidOperationException($"No backlight device under {BACKLIGHT_DIRECTORY}!");
        int brightness = int.Parse(await File.ReadAllTextAsync(Path.Combine(device, "brightness")));
        int maxBrightness = int.Parse(await File.ReadAllTextAsync(Path.Combine(device, "max_brightness")));
        return (int)Math.Round(brightness * 100.0 / maxBrightness);
    }
}
