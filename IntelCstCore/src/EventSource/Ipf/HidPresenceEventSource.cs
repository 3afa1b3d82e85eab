using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

namespace Intel.Cst.Core.EventSource.Ipf
{
    /// <summary>
    /// Provides HidPresenceEvents from the IPF eventing API.
    /// </summary>
    internal class HidPresenceEventSource : BaseIpfEventSource<HidPresenceEvent, HumanPresenceEvent.PresenceLevel>
    {
        /// <summary>
        /// Events come either from the core event type or from the named EF event, each with its
        /// own decoder; the version is passed with the EF configuration.
        /// </summary>
        private static readonly IpfEventConfiguration<HumanPresenceEvent.PresenceLevel> eventConfiguration =
            new IpfEventConfiguration<HumanPresenceEvent.PresenceLevel>(
                "HidPresenceEvent",
                new IpfCoreEventConfiguration<HumanPresenceEvent.PresenceLevel>(
                    EventType.ContextHIDPresence,
                    IpfDataConverter.DecodeIpfUnsignedAsHidPresenceLevel),
                new IpfEfEventConfiguration<HumanPresenceEvent.PresenceLevel>(
                    "Platform.UserPresence.UserInteractionChanged",
                    IpfDataConverter.DecodeIpfEfEventAsHidPresenceLevel,
                    new Version("2.2.10000")));

        private HumanPresenceEvent.PresenceLevel presenceLevel;

        public HidPresenceEventSource(
            ILoggerFactory loggerFactory,
            IIpfEventStrategyFactory ipfStrategyFactory)
            : base(loggerFactory, ipfStrategyFactory, eventConfiguration)
        { }

        /// <summary>
        /// Event handler for HID presence changes on the IPF interface
        /// </summary>
        /// <param name="newData">The new HID presence state.</param>
        protected override Task<bool> HandleEventWithLock(HumanPresenceEvent.PresenceLevel newData)
        {
            logger.LogTrace("{ClassName}.{MethodName}({NewData}) started", nameof(HidPresenceEventSource), nameof(HandleEventWithLock), newData);
            // Only the stored level changes here; returning true tells the base class the event
            // was handled.
            presenceLevel = newData;
            return Task.FromResult(true);
        }

        protected override void InvalidateState()
        {
            // Invalid marks that no level is known, so CurrentStatus does not report an old value
            // as current.
            presenceLevel = HumanPresenceEvent.PresenceLevel.Invalid;
        }

        /// <summary>
        /// Returns the current status of HID presence
        /// </summary>
        /// <returns>An HidPresenceEvent representing the last-known state of HID presence.</returns>
        protected override HidPresenceEvent CurrentStatus()
        {
            return new HidPresenceEvent(presenceLevel);
        }
    }
}
