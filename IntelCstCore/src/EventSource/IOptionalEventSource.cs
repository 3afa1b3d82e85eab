/*
 * Like an event source, but handler registration is optional, and the source can report
 * asynchronously whether its event is currently active.
 */
using Intel.Cst.Core.SensorEvent;
using System;
using System.Threading.Tasks;

namespace Intel.Cst.Core.EventSource
{
    internal interface IOptionalEventSource<T> where T : AbstractSensorEvent
    {
        Task RegisterOptionalEventHandler(EventHandler<T> handler);
        Task UnregisterOptionalEventHandler(EventHandler<T> handler);

        ValueTask<bool> IsEventActive();
    }
}
