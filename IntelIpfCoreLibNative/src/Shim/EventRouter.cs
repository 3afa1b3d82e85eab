using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Intel.Ipf.CoreLib.Native.Shim;

/// <summary>
/// Routes native events to their <see cref="EventStream"/>. Each stream gets a unique context
/// that is registered with the native library and handed back with every event; the streams are
/// kept so that they can be registered again on a new session.
/// </summary>
internal static class EventRouter
{
    internal static ILogger? logger;

    /// <summary>
    /// Held in a static field so the delegate behind <see cref="CallbackPtr"/> is never collected.
    /// </summary>
    private static readonly Wrapper.IPFAPI_EVENT_CALLBACK callback = RouteEvent;

    internal static readonly IntPtr CallbackPtr = Marshal.GetFunctionPointerForDelegate(callback);

    private static readonly Dictionary<ulong, EventStream> streams = new();

    private static ulong lastContext;

    /// <summary>
    /// Gives the stream its context and registers it with the native library on the session.
    /// </summary>
    /// <exception cref="IpfException">If the native registration fails.</exception>
    internal static void RegisterEventStream(Session session, EventStream stream)
    {
        lock (streams)
        {
            stream.context = ++lastContext;
            streams[stream.context] = stream;
        }

        var ret = Register(session, stream);
        if (ret != (uint)ReturnCode.Success)
        {
            lock (streams)
            {
                streams.Remove(stream.context);
            }
            throw new IpfException(nameof(Wrapper.IpfCore_SessionRegisterEvent), ret);
        }
    }

    /// <summary>
    /// Registers every stream not yet disposed on the new session.
    /// </summary>
    /// <returns>false if a registration failed or the token was cancelled</returns>
    internal static bool ReregisterAllStreams(Session session, CancellationToken cancellationToken)
    {
        EventStream[] liveStreams;
        lock (streams)
        {
            foreach (var context in streams.Where(s => s.Value.IsDisposed).Select(s => s.Key).ToList())
            {
                streams.Remove(context);
            }
            liveStreams = streams.Values.ToArray();
        }

        foreach (var stream in liveStreams)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            stream.session = session;
            var ret = Register(session, stream);
            if (ret != (uint)ReturnCode.Success)
            {
                logger?.LogError("{ClassName}.{MethodName}() event {EventType} returned {ReturnCode}",
                    nameof(EventRouter), nameof(ReregisterAllStreams), stream.eventType, ret);
                return false;
            }
        }
        return true;
    }

    private static uint Register(Session session, EventStream stream)
    {
        return Wrapper.IpfCore_SessionRegisterEvent(session.SessionId, stream.eventType, stream.participantName,
            CallbackPtr, stream.context);
    }

    /// <summary>
    /// Native callback: writes the event to the stream registered with its context. A stream
    /// whose channel is closed is dropped. Nothing may be thrown back into native code.
    /// </summary>
    private static void RouteEvent(ulong sessionId, uint eventType, string participantName, nint data, ulong context)
    {
        try
        {
            EventStream? stream;
            lock (streams)
            {
                streams.TryGetValue(context, out stream);
            }

            if (stream == null)
            {
                logger?.LogTrace("{ClassName}.{MethodName}() no stream for event {EventType} with context {Context}",
                    nameof(EventRouter), nameof(RouteEvent), eventType, context);
                return;
            }

            var item = (IpfData)IpfDataMarshaler.GetInstance(string.Empty).MarshalNativeToManaged(data);
            if (!stream.TryWrite(item))
            {
                lock (streams)
                {
                    streams.Remove(context);
                }
            }
        }
        catch (Exception e)
        {
            logger?.LogError(e, "{ClassName}.{MethodName}() failed to route event {EventType}: {Exception}",
                nameof(EventRouter), nameof(RouteEvent), eventType, e);
        }
    }
}
