/*
 * Builds the panel capability flags by asking the panel helper about adaptive refresh support (low
 * and zero refresh rates) and about touch pause scan support, then copying the answers onto a new
 * PanelCapabilities. If a helper call fails, the error is logged and the result has every flag at
 * its default of false. Callers therefore get an object back, not an exception, except on
 * cancellation.
 */
using Microsoft.Extensions.Logging;
using Intel.Cst.Core.Util;

namespace Intel.Cst.Core.Capabilities.Static;

/// <summary>
/// Concrete implementation of PanelCapabilitiesBuilder.
/// </summary>
internal class PanelCapabilitiesBuilder : IStaticCapabilitiesBuilder<PanelCapabilities>
{
    private readonly ILogger<PanelCapabilitiesBuilder> logger;
    private readonly IPanelHelper panelHelper;

    /// <summary>
    /// Initializes a new instance of the <see cref="PanelCapabilitiesBuilder"/> class.
    /// </summary>
    /// <param name="logger">Instance of the logger used.</param>
    /// <param name="panelHelper">Instance of the panel helper used.</param>
    public PanelCapabilitiesBuilder(ILogger<PanelCapabilitiesBuilder> logger, IPanelHelper panelHelper)
    {
        this.logger = logger;
        this.panelHelper = panelHelper;
    }

    /// <inheritdoc/>
    public async Task<PanelCapabilities> Build(CancellationToken cancellationToken)
    {
        // Cancellation is checked only once, before the try, so it reaches the caller instead of
        // being logged. The token is not passed on to the helper calls.
        cancellationToken.ThrowIfCancellationRequested();
        PanelCapabilities capabilities = new();

        try
        {
            var (lowRefreshRateCapable, zeroRefreshRateCapable) = await panelHelper.GetAdaptiveRefreshRateCapability();
            var touchPauseScanCapable = await panelHelper.GetTouchPauseScanCapability();

            capabilities.LowRefreshRateCapable = lowRefreshRateCapable;
            capabilities.ZeroRefreshRateCapable = zeroRefreshRateCapable;
            capabilities.TouchPauseScanCapable = touchPauseScanCapable;
        }
        catch (Exception exception)
        {
            // No flag is assigned until both awaits finish; the reset still guarantees an
            // all-false result on any failure.
            capabilities = new();
            logger.LogError(exception, $"{{ClassName}}.{{MethodName}}() Failed to determine panel capabilities! Using defaults. {{Exception}}", nameof(PanelCapabilitiesBuilder), nameof(Build), exception);
        }

        return capabilities;
    }
}
