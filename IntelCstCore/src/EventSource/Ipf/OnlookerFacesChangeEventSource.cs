/*
 * Keeps the most recent list of detected faces from IPF and serves it as an
 * OnlookerFacesChangeEvent. The face data can arrive either as a ContextBiometric core event or as
 * the FacesDetectedChanged platform event, and OnlookerDataHelper decodes both into a face list.
 * HandleEventWithLock replaces the stored list, InvalidateState resets it to empty, and
 * CurrentStatus wraps whatever is stored.
 */
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Intel.Cst.Core.EventSource.Ipf
{
    /// <summary>
    /// Provides OnlookerFacesChangeEvents from the IPF eventing API.
    /// </summary>
    internal class OnlookerFacesChangeEventSource : BaseIpfEventSource<OnlookerFacesChangeEvent, IList<FaceData>>
    {
        private static readonly IpfEventConfiguration<IList<FaceData>> eventConfiguration =
            new IpfEventConfiguration<IList<FaceData>>(
                "OnlookerFacesChangeEvent",
                new IpfCoreEventConfiguration<IList<FaceData>>(EventType.ContextBiometric, OnlookerDataHelper.DecodeIpfUnsignedAsFaceData),
                new IpfEfEventConfiguration<IList<FaceData>>("Platform.UserPresence.FacesDetectedChanged", OnlookerDataHelper.DecodeIpfEfEventAsFaceData, new Version("2.2.10000")));

        /// <summary>
        /// Starts as an empty list rather than null, so CurrentStatus never wraps null before the
        /// first event.
        /// </summary>
        private IList<FaceData> facesDetected = new List<FaceData>();

        public OnlookerFacesChangeEventSource(
            ILoggerFactory loggerFactory,
            IIpfEventStrategyFactory ipfStrategyFactory)
            : base(loggerFactory, ipfStrategyFactory, eventConfiguration)
        { }

        /// <summary>
        /// Returns the current status
        /// </summary>
        /// <returns>An OnlookerFacesChangeEvent representing the last-known state of Onlooker Faces Changes.</returns>
        protected override OnlookerFacesChangeEvent CurrentStatus()
        {
            return new OnlookerFacesChangeEvent(facesDetected);
        }

        protected override Task<bool> HandleEventWithLock(IList<FaceData> newData)
        {
            logger.LogTrace("{ClassName}.{MethodName}() started with {FaceCount} faces detected", nameof(OnlookerFacesChangeEventSource), nameof(HandleEventWithLock), newData.Count);
            // The incoming list replaces the stored one by reference; an empty list means no
            // faces, as after InvalidateState.
            facesDetected = newData;
            return Task.FromResult(true);
        }

        protected override void InvalidateState()
        {
            // After a reset, CurrentStatus reports no faces until the next event arrives.
            facesDetected = new List<FaceData>();
        }
    }
}
