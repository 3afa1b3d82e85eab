/*
 * Reads the current monitor brightness as a float, asynchronously.
 */
using System.Threading.Tasks;

namespace Intel.Cst.Core.Util
{
    #region INTERFACES

    internal interface IBrightnessVerifier
    {
        ValueTask<float> GetCurrentMonitorBrightness();
    }

    #endregion
}
