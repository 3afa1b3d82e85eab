using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Ipf;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Intel.Cst.Core.Util;

/// <summary>
/// One IPF-EF event registration: <see cref="efHandler"/> queues each native event, and a
/// thread of its own parses it and awaits the callback, so the native caller never waits on CST.
/// Disposing unregisters the native handler and ends the thread.
/// </summary>
internal sealed class Callback : IDisposable
{
    /// <summary>
    /// The delegate handed to IPF-EF; it is kept here so it stays referenced while registered.
    /// </summary>
    public readonly EventCallbackDelegate efHandler;

    private readonly ILogger logger;
    private readonly Func<JObject, Task> callback;
    private readonly string? eventPath;
    private readonly Action<EventCallbackDelegate> unregisterNativeHandler;
    private readonly Channel<string> events = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource stopThread = new CancellationTokenSource();
    private readonly InterlockedBoolean disposed = new InterlockedBoolean();

    public Callback(ILogger logger, Func<JObject, Task> callback, string? eventPath, Action<EventCallbackDelegate> unregisterNativeHandler)
    {
        this.logger = logger;
        this.callback = callback;
        this.eventPath = eventPath;
        this.unregisterNativeHandler = unregisterNativeHandler;
        efHandler = (_, eventData, _) => events.Writer.TryWrite(eventData);
    }

    /// <summary>
    /// Starts the thread that delivers queued events until disposal or service shutdown.
    /// </summary>
    public void StartThread(CancellationToken shutdownToken)
    {
        var token = CancellationTokenSource.CreateLinkedTokenSource(stopThread.Token, shutdownToken).Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await foreach (string eventData in events.Reader.ReadAllAsync(token))
                {
                    try
                    {
                        await callback(JObject.Parse(eventData));
                    }
                    catch (Exception e)
                    {
                        logger.LogError(e, "{ClassName}.{MethodName}() Event {EventPath} handling failed! Exception: {Exception}",
                            nameof(Callback), nameof(StartThread), eventPath, e);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Disposed or shutting down.
            }
        }, CancellationToken.None);
    }

    public void Dispose()
    {
        if (!disposed.Set(true))
        {
            return;
        }
        try
        {
            unregisterNativeHandler(efHandler);
        }
        catch (Exception e)
        {
            logger.LogError(e, "{ClassName}.{MethodName}() Unable to unregister event {EventPath}! Exception: {Exception}",
                nameof(Callback), nameof(Dispose), eventPath, e);
        }
        events.Writer.TryComplete();
        stopThread.Cancel();
        stopThread.Dispose();
    }
}
