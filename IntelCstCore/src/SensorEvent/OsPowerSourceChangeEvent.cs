/*
 * Carries the power source reported by the OS as a uint-backed enum, and passes the optional clock
 * on to the base event.
 */
namespace Intel.Cst.Core.SensorEvent;

public class OsPowerSourceChangeEvent : AbstractSensorEvent
{
    public enum PowerSource : uint
    {
        AC       = 0,
        DC       = 1,
        SHORT_TERM_DC = 2,
    }

    public readonly PowerSource state;

    public OsPowerSourceChangeEvent(PowerSource state, IClock clock = null) : base(clock)
    {
        this.state = state;
    }
}
