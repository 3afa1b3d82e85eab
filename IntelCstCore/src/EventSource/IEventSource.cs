/*
 * Declares a source of sensor events of type T, where callers register and unregister EventHandler
 * delegates asynchronously.
 */
using Intel.Cst.Core.Aggregator;
using System;
using System.Threading.Tasks;
using Intel.Cst.Core.SensorEvent;

namespace Intel.Cst.Core.EventSource
{
    internal interface IEventSource<T> where T : AbstractSensorEvent
    {
        Task RegisterEventHandler(EventHandler<T> handler);
        Task UnregisterEventHandler(EventHandler<T> handler);
    }
}
