/*
 * Answers DisplayBrightnessQuery on Windows by reading the CurrentBrightness property of the WMI
 * class WmiMonitorBrightness in the root\WMI namespace. The class is also a BackgroundService, but
 * its ExecuteAsync only logs around a wait on the stopping token. SendQuery logs at trace level,
 * delegates the read, and logs any failure at error level before rethrowing it.
 */
using Microsoft.Extensions.Hosting;
using System;
using System.Management;
using System.Runtime.Versioning;

namespace Intel.Cst.Core.QueryHandler;

[SupportedOSPlatform("windows")]
internal class DisplayBrightnessQueryHandler : BackgroundService,
                                               IDataQueryHandler<Query.DisplayBrightnessQuery, int>
{
    private readonly ILogger<DisplayBrightnessQueryHandler> logger;

    public DisplayBrightnessQueryHandler(ILogger<DisplayBrightnessQueryHandler> logger)
    {
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogTrace($"{nameof(DisplayBrightnessQueryHandler)}.{nameof(ExecuteAsync)}() started.");

        // wait until quit all threads
        await stoppingToken;

        logger.LogTrace($"{nameof(DisplayBrightnessQueryHandler)}.{nameof(ExecuteAsync)}() stopped.");
    }

    public async ValueTask<int> SendQuery(Query.DisplayBrightnessQuery dataToQuery, CancellationToken stoppingToken = default)
    {
        //
        // Return the current monitor brightness.
        //

        logger.LogTrace($"{nameof(DisplayBrightnessQueryHandler)}.{nameof(SendQuery)}({dataToQuery}) started.");

        try
        {
            int retVal = await GetCurrentMonitorBrightness();

            logger.LogTrace($"{nameof(DisplayBrightnessQueryHandler)}.{nameof(SendQuery)}({dataToQuery}) ended.");

            return retVal;
        }
        catch (Exception ex)
        {
            logger.LogError($"{nameof(DisplayBrightnessQueryHandler)}.{nameof(SendQuery)}({dataToQuery}) Exception getting the display brightness: {ex}");
            throw;
        }
    }

    /// <summary>
    /// Runs the WMI query synchronously and scans every returned object and property. The last
    /// CurrentBrightness seen wins: with two monitors reporting 40 and then 70, the result is 70.
    /// If no objects are returned, the result is 0.
    /// </summary>
    private static ValueTask<int> GetCurrentMonitorBrightness()
    {
        var retVal = 0;

        var searcher = new ManagementScope("root\\WMI");
        var query = new SelectQuery("SELECT * FROM WmiMonitorBrightness");

        // The using blocks dispose both the searcher and the result collection, even when a parse
        // or null check throws.
        using (var results = new ManagementObjectSearcher(searcher, query))
        {
            using (var objectCollection = results.Get())
            {
                foreach (var obj in objectCollection)
                {
                    foreach (var prop in obj.Properties)
                    {
                        if (prop.Name == "CurrentBrightness")
                        {
                            var brightness = prop.Value?.ToString();

                            if (brightness == null)
                            {
                                throw new InvalidOperationException("Unable to get brightness from WMI!");
                            }

                            // int.Parse throws FormatException if WMI returns something that is
                            // not an integer string.
                            retVal = int.Parse(brightness);
                        }
                    }
                }
            }
        }

        // The value is already computed, so the ValueTask is completed and the await in SendQuery
        // does not yield. Exceptions raised above surface at that call, inside its try block.
        return ValueTask.FromResult(retVal);
    }
}
