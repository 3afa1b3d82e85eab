/*
 * Tracks the IPF multi human sensor status and turns it into OnlookerSensorChangeEvent values. The
 * static configuration gives two ways to receive that status, a numbered core event and a named
 * extension event, and both build a MultiHumanSensorStatus from the raw data. HandleEventWithLock
 * keeps the most recent status. CurrentStatus reads that stored status, and InvalidateState
 * replaces it with an Invalid placeholder.
 */
using Intel.Cst.Core.Conf;
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.EventSource.Ipf;

/// <summary>
/// Receives updates from the IPF multi human sensor status.
/// </summary>
internal class OnlookerSensorChangeEventSource :
    BaseIpfEventSource<OnlookerSensorChangeEvent, MultiHumanSensorStatus>
{
    /// <summary>
    /// Both the core and the extension configuration build the same MultiHumanSensorStatus type, so
    /// HandleEventWithLock sees one data shape whichever path delivers it.
    /// </summary>
    private static readonly IpfEventConfiguration<MultiHumanSensorStatus> eventConfiguration =
        new("OnlookerSensorChangeEvent",
            new IpfCoreEventConfiguration<MultiHumanSensorStatus>(
                (EventType)165,
                data => new MultiHumanSensorStatus(data)),
            new IpfEfEventConfiguration<MultiHumanSensorStatus>(
                "Platform.UserPresence.MultiHumanSensorStatusChanged",
                data => new MultiHumanSensorStatus(data),
                new Version("2.2.10000")));

    /// <summary>
    /// Last received sensor status
    /// </summary>
    private MultiHumanSensorStatus lastStatus;

    /// <summary>
    /// Constructor for OnlookerSensorChangeEventSource
    /// </summary>
    /// <param name="loggerFactory">The logger factory to use</param>
    /// <param name="ipfStrategyFactory">The IpfEventStrategyFactory to build a strategy from</param>
    public OnlookerSensorChangeEventSource(
        ILoggerFactory loggerFactory,
        IIpfEventStrategyFactory ipfStrategyFactory) :
        base(loggerFactory, ipfStrategyFactory, eventConfiguration)
    {
    }

    protected override OnlookerSensorChangeEvent CurrentStatus()
    {
        // Copies the sensor status and its three capability flags out of lastStatus into the
        // outgoing event.
        return new OnlookerSensorChangeEvent(
            lastStatus.SensorStatus,
            lastStatus.FaceIdCapable,
            lastStatus.FaceIdEnrolled,
            lastStatus.AttentionCapable
        );
    }

    protected override void InvalidateState()
    {
        // The reset value reports the sensor as Invalid and all three capability flags as false.
        lastStatus = new MultiHumanSensorStatus(
            OnlookerSensorStatus.Invalid,
            false,
            false,
            false);
    }

    /// <inheritdoc />
    protected override Task<bool> HandleEventWithLock(MultiHumanSensorStatus newData)
    {
        logger.LogTrace(
            "{ClassName}.{MethodName}() started with new status data: {Data}",
            nameof(OnlookerSensorChangeEventSource),
            nameof(HandleEventWithLock),
            newData);

        // The result tells the caller whether anything changed, and lastStatus is overwritten only
        // when it did.
        var statusChange = lastStatus != newData;
        if (statusChange)
        {
            lastStatus = newData;
        }

        return Task.FromResult(statusChange);
    }
}
