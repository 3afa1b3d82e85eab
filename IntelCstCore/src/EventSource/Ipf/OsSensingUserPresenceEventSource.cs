/*
 * Tracks OS human presence readings that arrive as the HupReadingChanged extension event. Each
 * event is decoded from JSON by IpfDataConverter, and there is no core event path because that
 * configuration is null. HandleEventWithLock stores a reading only when it differs from the stored
 * one and returns whether it changed. CurrentStatus wraps the stored reading in an event, and
 * InvalidateState resets it to its default value.
 */
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.EventSource.Ipf;

/// <summary>
/// Receives updates from the IPF OS human sensing presence readings.
/// </summary>
internal class OsSensingUserPresenceEventSource : BaseIpfEventSource<OsSensingUserPresenceEvent, OsSensingUserPresence>
{
    private static readonly IpfEventConfiguration<OsSensingUserPresence> eventConfiguration =
        new("OsSensingUserPresenceEvent",
            null,
            new IpfEfEventConfiguration<OsSensingUserPresence>(
                "Platform.Extension.HumanPresence.HupReadingChanged",
                new Func<JObject, OsSensingUserPresence>(IpfDataConverter.DecodeIpfEventAsOsSensingUserPresence),
                new Version("2.2.10000")));

    /// <summary>
    /// OS Sensing event state
    /// </summary>
    private OsSensingUserPresence osSensingUserPresence;

    public OsSensingUserPresenceEventSource(
        ILoggerFactory loggerFactory,
        IIpfEventStrategyFactory ipfStrategyFactory) :
        base(loggerFactory, ipfStrategyFactory, eventConfiguration)
    {
    }

    protected override OsSensingUserPresenceEvent CurrentStatus()
    {
        return new OsSensingUserPresenceEvent(osSensingUserPresence);
    }

    protected override Task<bool> HandleEventWithLock(OsSensingUserPresence newData)
    {
        logger.LogTrace(
            "{ClassName}.{MethodName}() started. " +
            "Presence: {Presence}, " +
            "Engagement: {engagement}",
            nameof(OsSensingUserPresenceEventSource),
            nameof(HandleEventWithLock),
            newData.presenceLevel,
            newData.engagementLevel
        );

        // Equals compares the stored reading with the new one, so an identical repeat returns
        // false and leaves the state as it was.
        if (!osSensingUserPresence.Equals(newData))
        {
            osSensingUserPresence = newData;
            return Task.FromResult(true);
        }

        return Task.FromResult(false);
    }

    protected override void InvalidateState()
    {
        // After a reset, any reading that differs from the default value counts as a change on its
        // next arrival.
        osSensingUserPresence = default;
    }
}
