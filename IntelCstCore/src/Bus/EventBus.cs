using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Intel.Cst.Core.Bus;

/// <summary>
/// Fans each written item out to every live subscriber channel. Subscribers are held through weak
/// references, so a channel nobody reads any more can be collected and is then dropped on the next
/// write.
/// </summary>
internal class EventBus<T> : IEventBus<T>
{
    private readonly string name;
    private readonly SemaphoreSlim locker;
    /// <summary>
    /// Replaced wholesale after each write with only the writers that accepted the item, so closed
    /// or collected listeners vanish. Read and replaced only while holding locker.
    /// </summary>
    private List<WeakReference<ChannelWriter<T>>> listeners;
    private readonly ILogger<EventBus<T>> _logger;
    private readonly Func<T, T> map;
    private readonly CancellationTokenSource cancellationTokenSource;

    /// <summary>
    /// Create an EventBus.
    /// </summary>
    /// <param name="logger">Optional logger to emit events to.</param>
    /// <param name="map">Optional map function to be applied to each message before sending.</param>
    /// <param name="name">Optional name used to identify this instance in logs.</param>
    public EventBus(ILogger<EventBus<T>> logger = null, Func<T, T> map = null, string name = null)
    {
        this.name = name;
        if (string.IsNullOrWhiteSpace(name))
            this.name = typeof(EventBus<T>).Name;

        // A single-slot semaphore rather than lock, because WriteAsync awaits while holding it.
        locker = new SemaphoreSlim(1, 1);
        listeners = new List<WeakReference<ChannelWriter<T>>>();
        _logger = logger;
        if (map != null)
            this.map = map;
        else
            this.map = e => e;

        // Cancelled by Complete. It stops pending writes and makes Listener refuse new
        // subscribers.
        this.cancellationTokenSource = new();
    }

    /// <summary>
    /// Complete all listeners and close the EventBus to subscribers.
    /// </summary>
    public void Complete()
    {
        _logger?.LogTrace(name + ".Complete() called.");
        // Cancel before closing listeners so that no write in flight, and no new subscription,
        // slips in after the channels are completed.
        cancellationTokenSource.Cancel();
        CloseListeners();
    }

    private void CloseListeners()
    {
        locker.Wait();
        try
        {
            foreach (var r in listeners)
            {
                if (r.TryGetTarget(out var writer))
                {
                    writer?.TryComplete();
                }
            }
        }
        finally
        {
            locker.Release();
        }
    }

    /// <summary>
    /// Asynchronously write an item to all listeners.
    /// </summary>
    /// <param name="item">Item to write.</param>
    /// <param name="cancellationToken">Optional cancellation token to interrupt this write.</param>
    public async ValueTask WriteAsync(T item, CancellationToken cancellationToken = default)
    {
        _logger?.LogTrace($"{name}.WriteAsync({item}) called.");

        // Tracks whether the wait succeeded, because WaitAsync can throw on cancellation and
        // Release must only follow a taken lock.
        bool lockTaken = false;
        try
        {
            using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token, cancellationToken);
            await locker.WaitAsync(cts.Token);
            lockTaken = true;
            var done = new ConcurrentBag<WeakReference<ChannelWriter<T>>>();
            List<Task> writers = new();

            foreach (var listenerWeakReference in listeners)
            {
                if (listenerWeakReference is null)
                {
                    _logger?.LogTrace($"{name}.WriteAsync({item}) skipping write to null-referenced listener.");
                    continue;
                }

                if (listenerWeakReference.TryGetTarget(out ChannelWriter<T> listener))
                {
                    // The map runs once per listener, so each subscriber gets its own result, for
                    // example a clone of a mutable action.
                    T cloned = map(item);
                    Task t = Task.Run(async () =>
                    {
                        try
                        {
                            // Uses the bus token, not the linked one, so cancelling the caller's
                            // token after the task starts does not abort a write already begun.
                            await listener.WriteAsync(cloned, cancellationTokenSource.Token);
                            done.Add(new(listener));
                        }
                        catch (ChannelClosedException)
                        {
                            _logger?.LogTrace($"{name}.WriteAsync({item}) skipping write to closed listener.");
                            return;
                        }
                    }, cts.Token);

                    writers.Add(t);
                    continue;
                }

                _logger?.LogTrace($"{name}.WriteAsync({item}) skipping write to garbage collected listener.");
            }

            // If any write throws something other than ChannelClosedException, the exception
            // surfaces here and the listener list is not rebuilt.
            await Task.WhenAll(writers);
            var weakRefs = done.ToArray();
            _logger?.LogTrace($"{name}.WriteAsync({item}) wrote to {weakRefs.Length} listeners.");
            // ConcurrentBag order is unspecified, so the listener order can change between writes.
            listeners = new List<WeakReference<ChannelWriter<T>>>(weakRefs);
        }
        finally
        {
            if (lockTaken)
                locker.Release();
        }
    }

    /// <summary>
    /// Subscribe to this EventBus. Receive all messages from producers, independently of type.
    /// </summary>
    /// <returns>A readable channel sensitive to IDisposable pattern for subscriber dispose.</returns>
    public ISubscription<T> Listener()
    {
        _logger?.LogTrace(name + ".Subscribe() called.");
        if(cancellationTokenSource.IsCancellationRequested)
        {
            throw new ChannelClosedException("Source channel is closed.");
        }

        // SingleWriter holds because every write to a listener happens under locker, one task per
        // channel per item.
        UnboundedChannelOptions unboundedChannelOptions = new() { SingleWriter = true };
        Channel<T> outputChannel = Channel.CreateUnbounded<T>(unboundedChannelOptions);
        locker.Wait();
        // Blocks synchronously on the same semaphore WriteAsync holds across its awaits, so
        // subscribing can wait until a write in progress finishes.
        listeners.Add(new WeakReference<ChannelWriter<T>>(outputChannel));
        locker.Release();

        // The caller must keep the subscription alive. The bus only holds it weakly, so an
        // unreferenced subscription stops receiving once collected.
        return new BaseSubscription<T>(outputChannel);
    }
}

internal class BaseSubscription<TO> : ISubscription<TO>, IDisposable
{
    private readonly Channel<TO> chan;
    private bool _disposed;

    public BaseSubscription(Channel<TO> chan)
    {
        this.chan = chan;
    }

    /// <summary>
    /// A read channel for the subscriber
    /// </summary>
    public ChannelReader<TO> Reader => chan.Reader;

    /// <summary>
    /// Dispose the subscription, closing the channel.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
    }

    /// <summary>
    /// If <paramref name="disposing"/> is true, then the subscription will be
    /// closed.
    /// </summary>
    /// <param name="disposing"></param>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
        {
            return;
        }

        if (disposing)
        {
            // Completing the writer makes the next bus write to this channel throw
            // ChannelClosedException, which removes it from the bus.
            chan.Writer.TryComplete();
        }
        _disposed = true;
    }
}
