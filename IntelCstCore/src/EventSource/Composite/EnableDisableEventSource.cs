/*
 * Combines the IPF connection state, remote desktop state and a latch for non-recoverable errors
 * into one enabled flag, and publishes it as EnableDisableChangeEvent to registered handlers. It
 * runs as a hosted BackgroundService. ExecuteAsync subscribes to the connection monitor and three
 * event sources, computes the initial state, waits for cancellation, then unsubscribes. Every
 * handler and every public method takes stateLock, so state changes, notifications and subscriber
 * list edits happen one at a time. User change events carry no state here; they only trigger a
 * recalculation.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Intel.Cst.Core.SensorEvent;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.EventSource.Composite
{
    // Using a BackgroundService to allow async constructor
    internal class EnableDisableEventSource(
        ILogger<EnableDisableEventSource> logger,
        IEventSource<UserChangeEvent> userChangeEventSource,
        IEventSource<NonRecoverableErrorEvent> fatalErrorEventSource,
        IEventSource<RemoteConnectionChangeEvent> remoteConnectionEventSource, IConnectionMonitor ipfConnection)
        : BackgroundService, IEventSource<EnableDisableChangeEvent>
    {
        /// <summary>
        /// Async mutex guarding all state fields and eventHandler. It is not reentrant.
        /// CalculateContextSensingTechnologyEnabled expects it to be held already. A subscriber
        /// that blocks on this instance's methods while being notified would wait forever.
        /// </summary>
        private readonly SemaphoreSlim stateLock = new(1, 1);
        private readonly IConnectionMonitor ipfConnectionMonitor = ipfConnection;
        /// <summary>
        /// Multicast delegate of subscribers. It is null when none are registered.
        /// </summary>
        private EventHandler<EnableDisableChangeEvent> eventHandler;
        /// <summary>
        /// Starts false, so the first calculation notifies only if the flag becomes true.
        /// </summary>
        private bool contextSensingTechnologyEnabled;
        private bool ipfConnected;
        /// <summary>
        /// One-way latch. Nothing in this class clears it, so once it is set the flag stays false.
        /// </summary>
        private bool unrecoverableEventOccurred;
        private bool remoteConnectionActive;

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            logger.LogTrace($"{GetType().Name}.{nameof(ExecuteAsync)}() started.");

            try
            {
                // Register event source handlers
                ipfConnectionMonitor.OnIpfConnectionChange += HandleIpfConnectionChange;
                // The value is read after subscribing, so a change after this point still reaches
                // HandleIpfConnectionChange.
                ipfConnected = ipfConnectionMonitor.IpfConnectionActive;
                await RegisterEventSources();

                // Cancellation while waiting throws OperationCanceledException. That exception is
                // caught below and execution goes straight to shutdown.
                await stateLock.WaitAsync(stoppingToken);

                try
                {
                    CalculateContextSensingTechnologyEnabled();
                }
                catch (Exception ex)
                {
                    // A failed initial calculation is only logged. Later events recalculate from
                    // the fields as they stand.
                    logger.LogError($"Error calculating initial CST enable/disable state! {ex}");
                }
                finally
                {
                    stateLock.Release();
                }

                logger.LogTrace($"{GetType().Name}.{nameof(ExecuteAsync)}() initialization complete.");

                // Wait until we should exit!
                await stoppingToken;
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                // An initialization failure falls through to shutdown, so the service drops its
                // subscriptions at once instead of waiting for cancellation.
                logger.LogError($"{GetType().Name}.{nameof(ExecuteAsync)}() Error during initialization: {e}");
            }

            // Run shutdown!
            ipfConnectionMonitor.OnIpfConnectionChange -= HandleIpfConnectionChange;
            // Runs after both cancellation and failure. If registration stopped partway, it also
            // tries to unregister handlers that were never added.
            await UnregisterEventSources();
        }

        private async Task RegisterEventSources()
        {
            await userChangeEventSource.RegisterEventHandler(HandleUserChange);
            await remoteConnectionEventSource.RegisterEventHandler(HandleRemoteConnectionChange);
            await fatalErrorEventSource.RegisterEventHandler(HandleNonRecoverableError);
        }

        private async Task UnregisterEventSources()
        {
            await userChangeEventSource.UnregisterEventHandler(HandleUserChange);
            await remoteConnectionEventSource.UnregisterEventHandler(HandleRemoteConnectionChange);
            await fatalErrorEventSource.UnregisterEventHandler(HandleNonRecoverableError);
        }

        /// <summary>
        /// Takes the lock so the value read is not in the middle of a handler's update. A cancelled
        /// wait throws before anything is read.
        /// </summary>
        public async Task<EnableDisableChangeEvent> GetCurrentStatus(CancellationToken stoppingToken = default)
        {
            await stateLock.WaitAsync(stoppingToken);

            try
            {
                return new EnableDisableChangeEvent(contextSensingTechnologyEnabled);
            }
            finally
            {
                stateLock.Release();
            }
        }

        /// <summary>
        /// async void so it matches the monitor's event signature. The lock is taken before the
        /// try, so the finally releases only a held permit.
        /// </summary>
        private async void HandleIpfConnectionChange(bool newStatus)
        {
            await stateLock.WaitAsync();

            try
            {
                ipfConnected = newStatus;

                CalculateContextSensingTechnologyEnabled();
            }
            catch (Exception e)
            {
                logger.LogError($"{GetType().Name}.{nameof(HandleIpfConnectionChange)}({newStatus}) Error handling IPF connection change: {e}!");
            }
            finally
            {
                stateLock.Release();
            }
        }

        /// <summary>
        /// The event payload is not read. The method just recalculates from the current fields.
        /// </summary>
        private async void HandleUserChange(object sender, UserChangeEvent userChangeEvent)
        {
            await stateLock.WaitAsync();

            try
            {
                CalculateContextSensingTechnologyEnabled();
            }
            catch (Exception e)
            {
                logger.LogError($"{GetType().Name}.{nameof(HandleUserChange)}({userChangeEvent}) Error handling user change: {e}!");
            }
            finally
            {
                stateLock.Release();
            }
        }

        private async void HandleRemoteConnectionChange(object sender, RemoteConnectionChangeEvent remoteConnectionChangeEvent)
        {
            await stateLock.WaitAsync();

            try
            {
                // Repeated reports of the same remote state are ignored and do not trigger a
                // recalculation.
                if (remoteConnectionActive != remoteConnectionChangeEvent.RemoteConnected)
                {
                    logger.LogTrace($"{GetType().Name}.{nameof(HandleRemoteConnectionChange)}({remoteConnectionChangeEvent.RemoteConnected}) Remote desktop session {(remoteConnectionChangeEvent.RemoteConnected ? "connected" : "disconnected")}!");
                    remoteConnectionActive = remoteConnectionChangeEvent.RemoteConnected;
                    CalculateContextSensingTechnologyEnabled();
                }
            }
            catch (Exception e)
            {
                logger.LogError($"{GetType().Name}.{nameof(HandleRemoteConnectionChange)}({remoteConnectionChangeEvent}) Error handling remote connection change: {e}!");
            }
            finally
            {
                stateLock.Release();
            }
        }

        private async void HandleNonRecoverableError(object sender, NonRecoverableErrorEvent nonRecoverableErrorEvent)
        {
            await stateLock.WaitAsync();

            try
            {
                // The first error sets the latch and publishes false directly, even if the flag
                // was already false. Later errors only log.
                if (!unrecoverableEventOccurred)
                {
                    logger.LogCritical($"{GetType().Name}.{nameof(HandleNonRecoverableError)}() A non-recoverable event was detected, and CST will be disabled.");

                    unrecoverableEventOccurred = true;
                    contextSensingTechnologyEnabled = false;
                    eventHandler?.Invoke(this, new EnableDisableChangeEvent(contextSensingTechnologyEnabled));
                }
                else
                {
                    logger.LogTrace($"{GetType().Name}.{nameof(HandleNonRecoverableError)}() Received NonRecoverableErrorEvent while CST is disabled, No action needed.");
                }
            }
            catch (Exception e)
            {
                logger.LogError($"{GetType().Name}.{nameof(HandleNonRecoverableError)}({nonRecoverableErrorEvent}) Error handling options change: {e}!");
            }
            finally
            {
                stateLock.Release();
            }
        }

        private void CalculateContextSensingTechnologyEnabled()
        {
            // Example: IPF connected, no remote session and no error gives true. A remote session
            // connecting then gives false, and one event is sent.
            var newContextSensingTechnologyEnabled = !unrecoverableEventOccurred && ipfConnected && !remoteConnectionActive;

            if (contextSensingTechnologyEnabled != newContextSensingTechnologyEnabled)
            {
                contextSensingTechnologyEnabled = newContextSensingTechnologyEnabled;

                logger.LogTrace($"{GetType().Name}.{nameof(CalculateContextSensingTechnologyEnabled)}() Sending {nameof(EnableDisableChangeEvent)} with CST {contextSensingTechnologyEnabled}.");

                // Subscribers run while stateLock is held. They therefore see notifications in the
                // same order as the state changes.
                eventHandler?.Invoke(this, new EnableDisableChangeEvent(contextSensingTechnologyEnabled));
            }
        }

        /// <summary>
        /// The new handler receives the current value before it is added. Both steps happen under
        /// the lock, so no change can be published between them.
        /// </summary>
        public async Task RegisterEventHandler(EventHandler<EnableDisableChangeEvent> handler)
        {
            await stateLock.WaitAsync();

            try
            {
                // Prevent duplicate event registration
                if (eventHandler == null || !eventHandler.GetInvocationList().Contains(handler))
                {
                    // Immediately report the current status to the handler!
                    handler(this, new EnableDisableChangeEvent(contextSensingTechnologyEnabled));

                    // This runs after the first call. If that call throws, the exception
                    // propagates, the handler is not added, and the finally still releases the
                    // lock.
                    eventHandler += handler;
                }
            }
            finally
            {
                stateLock.Release();
            }
        }

        public async Task UnregisterEventHandler(EventHandler<EnableDisableChangeEvent> handler)
        {
            await stateLock.WaitAsync();

            try
            {
                // Removing a handler that is not registered leaves the delegate unchanged.
                eventHandler -= handler;
            }
            finally
            {
                stateLock.Release();
            }
        }
    }
}
