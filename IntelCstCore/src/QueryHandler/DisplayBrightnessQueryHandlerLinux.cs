/*
 * Linux counterpart that answers the same DisplayBrightnessQuery contract. SendQuery awaits
 * GetCurrentMonitorBrightness of this partial class. It logs start and end at trace level, and
 * logs any exception at error level before rethrowing with the original stack. Like the Windows
 * handler, it is a BackgroundService whose ExecuteAsync does nothing but log around a wait on the
 * stopping token.
 */
using Microsoft.Extensions.Hosting;
using System;
using System.Runtime.Versioning;

namespace Intel.Cst.Core.QueryHandler;

[SupportedOSPlatform("linux")]
internal partial class DisplayBrightnessQueryHandlerLinux : BackgroundService,
                                               IDataQueryHandler<Query.DisplayBrightnessQuery, int>
{
    private readonly ILogger<DisplayBrightnessQueryHandler> logger;

    public DisplayBrightnessQueryHandlerLinux(ILogger<DisplayBrightnessQueryHandler> logger)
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

        // The bare throw keeps the original exception and stack trace for the caller after
        // logging.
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
}
