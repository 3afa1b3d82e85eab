/*
 * Declares an observer of T values that can also return, asynchronously, the whole collection as
 * TU or one element by string key as TV.
 */
using Intel.Cst.Core.SensorEvent;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Core.Aggregator
{

    internal interface IAggregator<T,TU,TV> : IObserver<T>
    {
        Task<TU> GetAllElements(CancellationToken stoppingToken = default);
        Task<TV> GetElementFromCollection(string key, CancellationToken stoppingToken = default);
    }
}
