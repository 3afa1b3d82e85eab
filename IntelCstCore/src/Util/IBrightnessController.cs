/*
 * Reads and sets the display's soft brightness as a float value.
 */
using System.Threading.Tasks;

namespace Intel.Cst.Core.Util
{
    #region INTERFACES

    internal interface IBrightnessController
    {
        ValueTask<float> GetDisplaySoftBrightness();

        Task SetDisplaySoftBrightness(float newBrightness);
    }

    #endregion
}
