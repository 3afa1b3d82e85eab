/*
 * Names the display states: off, on, or dimmed.
 */
namespace Intel.Cst.Core.SensorEvent
{
    public enum ScreenState
    {
        SCREEN_OFF,
        SCREEN_ON,
        SCREEN_DIMMED
    }
}
