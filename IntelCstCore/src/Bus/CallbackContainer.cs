/*
 * Runs callbacks for items read from channels, each on its own background reading loop.
 * CallbackContainer gives every reader and callback, plus its one shared semaphore, to
 * ChannelReaderExtensions, which wraps them in a ChannelCallback. Because the semaphore is shared,
 * callbacks across all channels of one container run one at a time. Disposing the container
 * cancels every loop.
 */
using Microsoft.Extensions.Logging;
using System.Threading.Channels;

namespace Intel.Cst.Core.Bus;

public class CallbackContainer : IDisposable
{
    private readonly ILoggerFactory? loggerFactory = null;
    private readonly List<IDisposable> callbacks = new();
    /// <summary>
    /// Count starts at 1 with a maximum of 1, so it acts as a mutex across all callbacks of this
    /// container; an item waits here even while a callback for a different channel is running.
    /// </summary>
    private readonly SemaphoreSlim locker = new SemaphoreSlim(1, 1);

    public CallbackContainer(ILoggerFactory? loggerFactory = null)
    {
        this.loggerFactory = loggerFactory;
    }

    public void AddCallback<T>(ChannelReader<T> source, Func<T, Task> callback)
    {
        // With no factory the logger is null, and ChannelCallback then logs nothing when a
        // callback fails.
        callbacks.Add(source.ToCallback(callback, this.locker, this.loggerFactory?.CreateLogger<ChannelCallback<T>>()));
    }

    public void AddCallback<T>(ChannelReader<T> source, Func<T, CancellationToken, Task> callback)
    {
        callbacks.Add(source.ToCallback(callback, this.locker, this.loggerFactory?.CreateLogger<ChannelCallback<T>>()));
    }

    /// <summary>
    /// Requests cancellation for each loop and returns without waiting for the loops to end.
    /// </summary>
    public void Dispose()
    {
        foreach (var callback in this.callbacks)
        {
            callback.Dispose();
        }
    }
}

internal static class ChannelReaderExtensions
{
    public static IDisposable ToCallback<TO>(this ChannelReader<TO> channelReader,
    Func<TO, CancellationToken, Task> callback, SemaphoreSlim? locker = null, ILogger<ChannelCallback<TO>>? logger = null)
    {
        return new ChannelCallback<TO>(channelReader, callback, locker, logger);
    }

    public static IDisposable ToCallback<TO>(this ChannelReader<TO> channelReader,
    Func<TO, Task> callback, SemaphoreSlim? locker = null, ILogger<ChannelCallback<TO>>? logger = null)
    {
        // Wraps the token-free callback so both overloads share one ChannelCallback; the token is
        // dropped, so such a callback can't observe cancellation.
        async Task adaptedCallback(TO o, CancellationToken ct)
        {
            await callback(o);
        }

        return new ChannelCallback<TO>(channelReader, adaptedCallback, locker, logger);
    }
}

internal class ChannelCallback<TO> : IDisposable
{
    private readonly ChannelReader<TO> reader;
    private readonly Task fwdTask;
    private readonly Func<TO, CancellationToken, Task> callback;
    private readonly CancellationTokenSource cts;
    private readonly SemaphoreSlim? locker;
    private readonly ILogger<ChannelCallback<TO>>? logger;

    public ChannelCallback(ChannelReader<TO> channelReader, Func<TO, CancellationToken, Task> callback, SemaphoreSlim? locker,
    ILogger<ChannelCallback<TO>>? logger = null)
    {
        this.reader = channelReader;
        this.callback = callback;
        this.locker = locker;
        this.cts = new CancellationTokenSource();
        this.logger = logger;

        // Without a locker, items of this reader are still handled one after another because each
        // callback is awaited, but nothing orders them against other readers.
        if (this.locker is not null)
        {
            this.fwdTask = Task.Run(async () =>
            {
                await this.ForwardWithLock<TO>(this.cts.Token);
            });
        }
        else
        {
            this.fwdTask = Task.Run(async () =>
            {
                await this.ForwardWithoutLock<TO>(this.cts.Token);
            });
        }
    }

    private async Task ForwardWithoutLock<T>(CancellationToken ct)
    where T : TO
    {
        // Ends normally when the writer completes the channel; a cancelled token makes
        // ReadAllAsync throw OperationCanceledException, which ends the loop.
        await foreach (var elem in this.reader.ReadAllAsync(ct))
        {
            // A failing callback is logged and skipped, so one bad item doesn't stop the loop;
            // this also catches an OperationCanceledException thrown by the callback, after which
            // the next read sees the cancelled token.
            try
            {
                await callback(elem, ct);
            }
            catch (Exception ex)
            {
                this.logger?.LogError($"{nameof(ChannelCallback<T>)}.{nameof(ForwardWithLock)}() Error executing callback: {ex}");
                continue;
            }
        }
    }

    private async Task ForwardWithLock<T>(CancellationToken ct)
    where T : TO
    {
        await foreach (var elem in this.reader.ReadAllAsync(ct))
        {
            // The wait honours the token and sits outside the try, so Release in finally only runs
            // once the semaphore is actually held.
            await this.locker!.WaitAsync(ct);
            try
            {
                await this.callback(elem, ct);
            }
            catch (Exception ex)
            {
                this.logger?.LogError($"{nameof(ChannelCallback<T>)}.{nameof(ForwardWithLock)}() Error executing callback: {ex}");
                // continue still passes through finally, so the semaphore is released after a
                // failed callback too.
                continue;
            }
            finally
            {
                this.locker!.Release();
            }
        }
    }

    public void Dispose()
    {
        try
        {
            // Any exception from Cancel is swallowed, so Dispose doesn't throw.
            cts.Cancel();
        }
        catch { }
    }
}
