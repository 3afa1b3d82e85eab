/*
 * Subscribes to one IPF core event type and passes each event, parsed into T, to a caller-supplied
 * handler. The constructor is private, so instances come only from CreateAsync. CreateAsync awaits
 * registration: it asks IConnectionUtility for an event stream and attaches that stream's reader
 * to a CallbackContainer with EventCallback as the target. EventCallback logs and swallows
 * failures from both the parser and the handler, so none of them reach the container. Dispose is
 * gated by the disposed flag. It disposes the stream and then the container, and it clears the
 * handler, the stream and the container.
 */
using System;
using System.Threading.Tasks;
using Intel.Cst.Core.Bus;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Util;

internal class IpfCoreEventStrategy<T> : IpfEventStrategy
{
    private readonly ILogger<IpfCoreEventStrategy<T>> logger;
    private readonly IConnectionUtility connectionUtility;
    private readonly EventType ipfCoreEventType;
    private readonly Func<IpfData, T> ipfCoreDataParser;
    /// <summary>
    /// The handler is cleared on unsubscribe. A null handler turns EventCallback into a no-op.
    /// </summary>
    private Func<T, Task>? eventHandler;
    private readonly string logType;
    private CallbackContainer? callbackContainer;
    /// <summary>
    /// This stays null until RegisterEvent succeeds, and it is set back to null by
    /// UnsubscribeFromEvent.
    /// </summary>
    private IEventStream? ipfStream;
    private readonly InterlockedBoolean disposed = new InterlockedBoolean();

    private IpfCoreEventStrategy(
        ILoggerFactory loggerFactory,
        IpfCoreEventConfiguration<T> eventConfiguration,
        IConnectionUtility connectionUtility,
        Func<T, Task> handler)
    {
        ArgumentNullException.ThrowIfNull(loggerFactory);
        ArgumentNullException.ThrowIfNull(eventConfiguration);
        ArgumentNullException.ThrowIfNull(connectionUtility);
        ArgumentNullException.ThrowIfNull(handler);

        // The runtime type name, including T, serves as the class name in every log line. It is
        // also passed to RegisterForEvents.
        logType = GetType().ToString();
        logger = loggerFactory.CreateLogger<IpfCoreEventStrategy<T>>();
        this.connectionUtility = connectionUtility;
        ipfCoreEventType = eventConfiguration.CoreSdkEventType;
        ipfCoreDataParser = eventConfiguration.CoreSdkDataParser;

        callbackContainer = new CallbackContainer(loggerFactory);
        eventHandler = handler;
    }

    /// <summary>
    /// A registration failure faults the returned task after it has been logged, so callers never
    /// receive an unsubscribed instance.
    /// </summary>
    public static Task<IpfCoreEventStrategy<T>> CreateAsync(
        ILoggerFactory loggerFactory,
        IpfCoreEventConfiguration<T> eventConfiguration,
        IConnectionUtility connectionUtility,
        Func<T, Task> handler)
    {
        var strategy = new IpfCoreEventStrategy<T>(
            loggerFactory,
            eventConfiguration,
            connectionUtility,
            handler);

        return strategy.RegisterEvent();
    }

    private async Task<IpfCoreEventStrategy<T>> RegisterEvent()
    {
        try
        {
            logger.LogTrace("{ClassName}.{MethodName}() Subscribing to IPF event {IpfCoreEventType}...", logType,
                nameof(RegisterEvent), ipfCoreEventType);

            // The stream has to exist before its reader can be handed to the container on the next
            // line.
            ipfStream = await connectionUtility.RegisterForEvents(ipfCoreEventType, logType);
            // The null-forgiving operator holds because the constructor set the container, and no
            // caller can hold this instance to dispose it until this method returns.
            callbackContainer!.AddCallback(ipfStream.Reader(), EventCallback);

            logger.LogTrace("{ClassName}.{MethodName}() Subscribed to IPF event {IpfCoreEventType}", logType,
                nameof(RegisterEvent), ipfCoreEventType);
            return this;
        }
        catch (UnauthorizedAccessException ex)
        {
            logger.LogError(ex, "{ClassName}.{MethodName}() IPF<->CST connection not available! Exception: {Exception}", logType, nameof(RegisterEvent), ex);
            throw;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{ClassName}.{MethodName}() Unable to subscribe to IPF event {IpfCoreEventType} - {Exception}", logType,
                nameof(RegisterEvent), ipfCoreEventType, ex);
            throw;
        }
    }

    private async Task EventCallback(IpfData eventData)
    {
        try
        {
            // When the handler is null, the null-conditional operator skips both the parser and
            // the invocation, and the awaited task is Task.CompletedTask.
            await (eventHandler?.Invoke(ipfCoreDataParser(eventData)) ?? Task.CompletedTask);
        }
        catch (Exception ex)
        {
            // The failure is logged with the raw event data and not rethrown, so later events keep
            // being delivered.
            logger.LogError(ex, "{ClassName}.{MethodName}() received a bad IPF event for {IpfCoreEventType}: {EventData}, {Exception}", logType,
                nameof(EventCallback), ipfCoreEventType, eventData, ex);
        }
    }

    private void UnsubscribeFromEvent()
    {
        try
        {
            logger.LogTrace("{ClassName}.{MethodName}() Unsubscribing from IPF event {IpfCoreEventType}...", logType,
                nameof(UnsubscribeFromEvent), ipfCoreEventType);

            // The stream is disposed before the container that reads from it.
            ipfStream?.Dispose(); 
            callbackContainer?.Dispose(); 

            ipfStream = null;
            callbackContainer = null;
            eventHandler = null;

            logger.LogTrace("{ClassName}.{MethodName}() Unsubscribed from IPF event {IpfCoreEventType}", logType,
                nameof(UnsubscribeFromEvent), ipfCoreEventType);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{ClassName}.{MethodName}() Error unsubscribing from IPF event {IpfCoreEventType} - {Exception}", logType,
                nameof(UnsubscribeFromEvent), ipfCoreEventType, ex);
        }
    }

    public override void Dispose()
    {
        // Set(true) gates the teardown. When it returns false, Dispose does nothing.
        if (disposed.Set(true))
        {
            logger.LogTrace("{ClassName}.{MethodName}() starting...", logType, nameof(Dispose));

            UnsubscribeFromEvent();

            logger.LogTrace("{ClassName}.{MethodName}() disposed", logType, nameof(Dispose));
        }
    }
}
