/*
 * Declares a single asynchronous entry point that takes a presence level change, which may be
 * null, from a source feature type, along with a stop token.
 */
using Intel.Cst.Core.EventSource.Ipf;
using Intel.Cst.Core.SensorEvent;
using System.Threading;
using System.Threading.Tasks;
using static Intel.Cst.Core.SensorEvent.HumanPresenceEvent;

namespace Intel.Cst.Core.EventSource
{

    internal interface IPolicyPresenceAggregator
    {
        Task HandlePolicyPresenceChange(System.Type sourceFeature, PresenceLevel? newPresenceLevel, CancellationToken stoppingToken);
    }
}
