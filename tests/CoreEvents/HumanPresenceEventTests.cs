/*
 * Tests how HumanPresenceEvent combines sensor levels, and checks that the event stays independent
 * of the dictionary it was built from.
 */
using Intel.Cst.Core.SensorEvent;
using static Intel.Cst.Core.SensorEvent.HumanPresenceEvent;

namespace Intel.Cst.Tests.CoreEvents;

public class HumanPresenceEventTests
{
    [Fact]
    public void CombinedPresenceIsTheHighestSensorLevel()
    {
        // HID reports Present and the internal sensor reports Disengaged. Expecting Present means
        // Present ranks above Disengaged.
        var snapshot = new Dictionary<Sensor, PresenceLevel>
        {
            { Sensor.HID, PresenceLevel.Present },
            { Sensor.InternalSensor, PresenceLevel.Disengaged },
        };
        var evt = new HumanPresenceEvent(snapshot, false);

        Assert.Equal(PresenceLevel.Present, evt.CombinedPresence);
        // With no sensors at all, the combined level falls back to Invalid.
        Assert.Equal(PresenceLevel.Invalid, new HumanPresenceEvent(new(), false).CombinedPresence);
    }

    [Fact]
    public void EventKeepsItsLevelsWhenTheSourceDictionaryChangesLater()
    {
        IDictionary<Sensor, PresenceLevel> live = new Dictionary<Sensor, PresenceLevel> { { Sensor.InternalSensor, PresenceLevel.Present } };
        var evt = new HumanPresenceEvent(live, true);

        // Changing the caller's dictionary after construction must not reach the event, so the
        // constructor has to keep its own copy.
        live[Sensor.InternalSensor] = PresenceLevel.NotPresent;

        Assert.Equal(PresenceLevel.Present, evt.SensorPresence);
    }
}
