/*
 * Builds a static capability of type T the first time IPF reports a connection, then publishes it
 * as a HardwareCapabilityAvailableEvent. The constructor subscribes to connection changes. A
 * connected notification builds T under StateLock, stores it, unsubscribes and sends the event,
 * while a disconnected notification does nothing. GetCurrentStatus returns the stored capability,
 * or null until one is stored.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Intel.Cst.Core.Capabilities.Static;
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.EventSource.NonIpf;

/**
 * Event source that automatically gets and returns
 * a static capability using the given builder, when IPF is connected.  
 */
class StaticCapabilityAvailableEventSource<T> : BaseEventSource<HardwareCapabilityAvailableEvent<T>> where T : class, new()
{
    private readonly IStaticCapabilitiesBuilder<T> builder;
    private readonly IConnectionMonitor ipfConnectionMonitor;
    /// <summary>
    /// Null until a build either succeeds or fails. A failed build stores a default T without
    /// sending an event.
    /// </summary>
    private T? staticCapability;
    
    protected override Func<CancellationToken, Task<HardwareCapabilityAvailableEvent<T>?>> CurrentStatusLambda => GetCurrentStatus;

    public StaticCapabilityAvailableEventSource(ILoggerFactory loggerFactory, IStaticCapabilitiesBuilder<T> builder, IConnectionMonitor ipfConnectionMonitor) : base(loggerFactory)
    {
        this.builder = builder;
        this.ipfConnectionMonitor = ipfConnectionMonitor;
        
        // Subscribes in the constructor, so connection changes are handled even before any
        // callback registration.
        this.ipfConnectionMonitor.OnIpfConnectionChange += HandleIpfConnectionChange;
    }

    public Task<HardwareCapabilityAvailableEvent<T>?> GetCurrentStatus(CancellationToken stoppingToken = default)
    {
        return Task.FromResult(staticCapability != null ? new HardwareCapabilityAvailableEvent<T>(staticCapability) : null);
    }

    protected override Task RegisterCallbacks(Bus.CallbackContainer newCallbackContainer) => Task.CompletedTask;
    protected override void ReleaseCallbacks() { }

    /// <summary>
    /// Because this handler is async void, the connection monitor's invocation does not wait for
    /// the build to finish.
    /// </summary>
    private async void HandleIpfConnectionChange(bool ipfConnected)
    {
        // StateLock stops two overlapping connected notifications from building at the same time.
        await StateLock.WaitAsync();
        try
        {
            if (ipfConnected)
            {
                var newStaticCapability = await builder.Build(CancellationToken.None);
                staticCapability = newStaticCapability;

                // unregister ourselves
                ipfConnectionMonitor.OnIpfConnectionChange -= HandleIpfConnectionChange;
                
                // send static capabilities
                SendEvent(new HardwareCapabilityAvailableEvent<T>(staticCapability));
            }
        }
        catch (Exception ex)
        {
            logger.LogError($"{GetType()}.{nameof(HandleIpfConnectionChange)}()({ipfConnected}) Error getting capabilities, using defaults. Exception: {ex}");
            // The handler stays subscribed on this path. A later connected notification builds
            // again and, if it succeeds, replaces the default and sends the event.
            staticCapability = new T();
        }
        finally
        {
            StateLock.Release();
        }
    }
}
