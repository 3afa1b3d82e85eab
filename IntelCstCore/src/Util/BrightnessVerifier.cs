using Intel.Cst.Core.Query;
using Intel.Cst.Core.QueryHandler;

namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// Reads the monitor's brightness through the platform's display brightness query (a
    /// percentage) and gives it as a fraction.
    /// </summary>
    internal class BrightnessVerifier : IBrightnessVerifier
    {
        private readonly IDataQueryHandler<DisplayBrightnessQuery, int> displayBrightnessQueryHandler;

        public BrightnessVerifier(IDataQueryHandler<DisplayBrightnessQuery, int> displayBrightnessQueryHandler)
        {
            this.displayBrightnessQueryHandler = displayBrightnessQueryHandler;
        }

        public async ValueTask<float> GetCurrentMonitorBrightness() =>
            await displayBrightnessQueryHandler.SendQuery(new DisplayBrightnessQuery(typeof(BrightnessVerifier))) / 100f;
    }
}
