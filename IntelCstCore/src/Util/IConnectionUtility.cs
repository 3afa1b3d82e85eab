/*
 * Executes named commands with request and response IpfData, returning the response paired with a
 * ReturnCode, where retryCount defaults to 5. It also registers for event streams by event type
 * and participant name.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Intel.Ipf.CoreLib;

namespace Intel.Cst.Core.Util
{
    internal interface IConnectionUtility
    {
        Task<Tuple<IpfData, ReturnCode>> ExecuteCommand(string commandString, IpfData reqPtr, IpfData respPtr, uint retryCount = 5);

        Task<IEventStream> RegisterForEvents(EventType eventType, string participantName, CancellationToken cancellationToken = default);
    }
}
