/*
 * Forwards every IPF WakeOnApproach callback as a WakeOnApproachEvent with no data. It keeps no
 * state, so it takes no lock and has no current status to report.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Intel.Cst.Core.Bus;
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.EventSource.Ipf
{
    internal class WakeOnApproachEventSource(ILoggerFactory loggerFactory, IConnectionUtility connectionUtility) : BaseIpfEventSource<WakeOnApproachEvent>(loggerFactory, connectionUtility)
    {
        protected override EventType EventType => EventType.WakeOnApproach;
        protected override Func<IpfData, CancellationToken, Task> EventCallback => HandleWakeOnApproach;
        /// <summary>
        /// Null because there is no state to query.
        /// </summary>
        protected override Func<CancellationToken, Task<WakeOnApproachEvent>> CurrentStatusLambda => null;

        private Task HandleWakeOnApproach(IpfData dataPtr, CancellationToken stoppingToken)
        {
            try
            {
                // The IPF payload is ignored, so every callback emits one event.
                SendEvent(new WakeOnApproachEvent());
            }
            catch (Exception e)
            {
                logger.LogError($"{GetType().Name}.{nameof(HandleWakeOnApproach)}() Error while sending WOA event: {e}!");
            }
            // The work is synchronous, so a completed task satisfies the callback signature.
            return Task.CompletedTask;
        }
    }
}
