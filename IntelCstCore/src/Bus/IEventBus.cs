/*
 * Declares a typed event bus: items are written asynchronously, each listener gets a disposable
 * subscription exposing a channel reader, and Complete ends writing.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Intel.Cst.Core.Bus
{
    public interface ISubscription<TO> : IDisposable
    {
        ChannelReader<TO> Reader { get; }
    }
    
    internal interface IEventBus<T>
    {
       ValueTask WriteAsync(T item, CancellationToken cancellationToken = default);

       ISubscription<T> Listener();

       void Complete();
    }
}
