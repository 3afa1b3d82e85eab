/*
 * Builds SensorCapabilities by asking the sensor helper whether the system is vision capable and
 * presence capable. The vision query is retried after a clock delay only when it times out, while
 * any other failure stops the attempts. Neither query fails the build: vision falls back to false
 * and presence to true.
 */
using Intel.Cst.Core.Util;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Capabilities.Static;

internal class SensorCapabilitiesBuilder : IStaticCapabilitiesBuilder<SensorCapabilities>
{
    private readonly ISensorHelper sensorHelper;
    private readonly IClock clock;
    private const int RETRY_DELAY = 500;
    private const int MAX_RETRY = 4;
    private readonly ILogger<SensorCapabilitiesBuilder> logger;

    public SensorCapabilitiesBuilder(ILogger<SensorCapabilitiesBuilder> logger, ISensorHelper sensorHelper, IClock clock)
    {
        this.sensorHelper = sensorHelper;
        this.clock = clock;
        this.logger = logger;
    }

    public async Task<SensorCapabilities> Build(CancellationToken cancellationToken)
    {
        // Cancellation is checked here and otherwise only during a retry delay; neither helper
        // call receives the token.
        cancellationToken.ThrowIfCancellationRequested();

        SensorCapabilities capabilities = new SensorCapabilities();
        capabilities.VisionCapable = false; // assume defaults on any error
        // i runs from 0 to 3. Timeouts on attempts 0, 1 and 2 each wait RETRY_DELAY and retry, and
        // a fourth timeout logs an error and keeps false. That gives at most four calls and three
        // delays.
        for (int i = 0; i < MAX_RETRY; ++i)
        {
            try
            {
                capabilities.VisionCapable = await sensorHelper.IsSystemVisionCapable();
                break;
            }
            catch (TimeoutException)
            {
                if (i < MAX_RETRY - 1)
                {
                    logger.LogTrace($"{nameof(SensorCapabilitiesBuilder)}.{nameof(Build)}() " +
                                    "Timed out while trying to determine sensor capabilities! Will retry.");
                    // A cancelled delay throws from inside this catch block, so the sibling catch
                    // below doesn't handle it and Build ends with the cancellation.
                    await clock.Delay(RETRY_DELAY, cancellationToken);
                }
                else
                {
                    logger.LogError($"{nameof(SensorCapabilitiesBuilder)}.{nameof(Build)}() " +
                                    $"Timed out while trying to determine sensor capabilities! Using defaults.");
                    break;
                }
            }
            catch (Exception ex)
            {
                // Failures other than a timeout are not retried.
                capabilities.VisionCapable = false;
                logger.LogError($"{nameof(SensorCapabilitiesBuilder)}.{nameof(Build)}() " +
                                $"Failed to determine sensor capabilities! Using defaults. {ex}");
                break;
            }
        }

        try
        {
            // Presence is queried once, with no retry.
            capabilities.PresenceCapable = await sensorHelper.IsSystemPresenceCapable();
        }
        catch (Exception ex)
        {
            capabilities.PresenceCapable = true; // assume defaults on any error.
            logger.LogError($"{nameof(SensorCapabilitiesBuilder)}.{nameof(Build)}() " +
                            $"Failed to determine sensor capabilities! Using defaults. {ex}");
        }

        return capabilities;
    }
}
