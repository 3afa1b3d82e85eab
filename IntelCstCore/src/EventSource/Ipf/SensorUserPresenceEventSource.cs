/*
 * Keeps the latest sensor human presence reading. It arrives either as the FaceUI core event,
 * decoded from an unsigned value, or as the SensorUserPresenceStateChanged extension event,
 * decoded from JSON. Both decoders yield a HumanPresence. The level starts as Invalid with false,
 * and InvalidateState returns it to that value. CurrentStatus wraps whatever is stored.
 */
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.EventSource.Ipf;

/// <summary>
/// Receives updates from the IPF human sensing sensor user presence.
/// </summary>
internal class SensorUserPresenceEventSource : BaseIpfEventSource<SensorUserPresenceEvent, HumanPresence>
{
    private static readonly IpfEventConfiguration<HumanPresence> eventConfiguration =
        new("SensorUserPresenceEvent",
            new IpfCoreEventConfiguration<HumanPresence>(
                EventType.FaceUI,
                IpfDataConverter.DecodeIpfUnsignedAsSensorPresence),
            new IpfEfEventConfiguration<HumanPresence>(
                "Platform.UserPresence.SensorUserPresenceStateChanged",
                new Func<JObject, HumanPresence>(IpfDataConverter.DecodeIpfEfEventAsSensorPresence),
                new Version("2.2.10000")));

    /// <summary>
    /// Current Human sensing presence level
    /// </summary>
    private HumanPresence presenceLevel = new(
        HumanPresenceEvent.PresenceLevel.Invalid,
        false
    );

    public SensorUserPresenceEventSource(
        ILoggerFactory loggerFactory,
        IIpfEventStrategyFactory ipfStrategyFactory) :
        base(loggerFactory, ipfStrategyFactory, eventConfiguration)
    {
    }

    protected override Task<bool> HandleEventWithLock(HumanPresence newData)
    {
        logger.LogTrace(
            "{ClassName}.{MethodName}({NewData}) started",
            nameof(SensorUserPresenceEventSource),
            nameof(HandleEventWithLock),
            newData
        );

        // Unlike the other presence sources, there is no comparison here, so every reading,
        // including an exact repeat, replaces the stored value and returns true.
        presenceLevel = newData;
        return Task.FromResult(true);
    }

    protected override void InvalidateState()
    {
        // This matches the field's initial value, so a reset looks the same as a source that has
        // not yet received data.
        presenceLevel = new HumanPresence(HumanPresenceEvent.PresenceLevel.Invalid, false);
    }

    protected override SensorUserPresenceEvent CurrentStatus()
    {
        return new SensorUserPresenceEvent(presenceLevel);
    }
}
