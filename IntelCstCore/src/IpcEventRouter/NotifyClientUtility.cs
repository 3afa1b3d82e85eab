/*
 * Forwards external-monitor and proximity sensor events to subscribed IPC clients as SystemHealth
 * notifications. ExecuteAsync subscribes to AppOptions changes and passes each new options value
 * to HandleOptionsChange. That method registers or unregisters HandleExternalMonitor and
 * HandleProximity on their event sources, depending on what OkToSubscribeToEvent allows for each
 * event type. Each handler builds a SendSubscribedEventAction that carries the event value as a
 * string and hands it to the shared action handler. On shutdown both handlers are unregistered,
 * whether or not the options ever enabled them.
 */
using System;

using Microsoft.Extensions.Hosting;
using Intel.Cst.Core.SensorEvent;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Intel.Cst.Core.EventSource;

using Intel.Cst.Ipc;
using Intel.Cst.Client;
using Intel.Cst.Core.ActionHandler;
using Intel.Cst.Core.Action;
using Intel.Cst.Core.Conf;
using System.Threading.Channels;
using System.Globalization;
using Intel.Cst.Core.Bus;

namespace Intel.Cst.Core.IpcEventRouter
{
    /// <summary>
    /// Hosted background service whose event handlers are attached only while ExecuteAsync is
    /// running, and only when the current options allow them.
    /// </summary>
    class NotifyClientUtility : BackgroundService
    {
        private readonly ILogger<NotifyClientUtility> logger;
        private readonly ILoggerFactory loggerFactory;
        private readonly IEventSource<ExternalMonitorEvent> externalMonitorEventSource;
        private readonly IEventSource<ProximityChangeEvent> proximityChangeEventSource;
        private readonly IActionHandler<SendSubscribedEventAction> sendSubscribedEventActionHandler;
        private readonly IConfigProvider<AppOptions> appOptions;

        public NotifyClientUtility(
                ILoggerFactory loggerFactory,
                IEventSource<ExternalMonitorEvent> externalMonitorEventSource,
                IEventSource<ProximityChangeEvent> proximityChangeEventSource,
                IActionHandler<SendSubscribedEventAction> sendSubscribedEventActionHandler,
                IConfigProvider<AppOptions> appOptions
            )
        {
            this.loggerFactory = loggerFactory;
            this.logger = loggerFactory.CreateLogger<NotifyClientUtility>();
            this.externalMonitorEventSource = externalMonitorEventSource;
            this.sendSubscribedEventActionHandler = sendSubscribedEventActionHandler;
            this.proximityChangeEventSource = proximityChangeEventSource;
            this.appOptions = appOptions;
        }

        /// <summary>
        /// This is the main loop containing .NET Core's background service implementation.
        /// This will be called when the service decides to start and returns once the service
        /// decides to stop (i.e. shut down).
        /// 
        /// That is, once the service enters this method, the service has started. The service will be deemed
        /// to have stopped when this method returns. Within this method, we can check to see if cancellation
        /// was requested (e.g. SIGTERM), in which cancellationToken is in the "Cancelled" state.
        /// </summary>
        /// <param name="stoppingToken">
        /// Indicates that the execution of this service is meant to end.
        /// 
        /// For example: SIGTERM (normalish)
        /// </param>
        protected async override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            logger.LogTrace($"{nameof(NotifyClientUtility)}.{nameof(ExecuteAsync)}() started.");
            try
            {
                using CallbackContainer eventBusCallbackContainer = new(null);
                using ISubscription<AppOptions> cstOptionsSubscription = appOptions.GetChangeListener("");
                // Routes each options value read from the subscription to HandleOptionsChange; in
                // this class that callback is the only place the two event handlers get
                // registered.
                eventBusCallbackContainer.AddCallback(cstOptionsSubscription.Reader, HandleOptionsChange);
                logger.LogTrace($"{nameof(NotifyClientUtility)}.{nameof(ExecuteAsync)}() initialization complete.");
                // Holds the method here until shutdown is signalled. The using declarations keep
                // the subscription and callback container alive until then and dispose them on
                // leaving the try block, before the finally unregisters the handlers.
                await stoppingToken;
            }
            finally
            {
                // Unregisters both handlers unconditionally, because the last options value may
                // have left either one registered or not.
                await externalMonitorEventSource.UnregisterEventHandler(HandleExternalMonitor);
                await proximityChangeEventSource.UnregisterEventHandler(HandleProximity);

                logger.LogTrace($"{nameof(NotifyClientUtility)}.{nameof(ExecuteAsync)}() stopped.");
            }
        }

        /// <summary>
        /// Runs as an event callback and so is async void; the catch keeps send failures from
        /// escaping a method that no caller awaits.
        /// </summary>
        private async void HandleExternalMonitor(Object? sender, ExternalMonitorEvent evt)
        {
            try
            {
                logger.LogTrace($"{nameof(NotifyClientUtility)}.{nameof(HandleExternalMonitor)}({evt.hasExternalMonitor}) started.");
                await sendSubscribedEventActionHandler.SendAction(
                    new SendSubscribedEventAction(
                        typeof(NotifyClientUtility), 
                        EventType.External_Monitor,
                        FeatureType.SystemHealth,
                        evt.hasExternalMonitor.ToString(), 
                        null
                        ));
            }
            catch (Exception e)
            {
                logger.LogError($"{nameof(NotifyClientUtility)}.{nameof(ExecuteAsync)}() Unable to send external monitor notification to client. Exception: {e}");
            }
        }

        /// <summary>
        /// Thin async void wrapper, so the event source gets a void callback while the sending
        /// logic stays in an awaitable Task method.
        /// </summary>
        private async void HandleProximity(Object? sender, ProximityChangeEvent proximityChangeEvent)
        {
            try
            {
                await HandleProximityInternal(proximityChangeEvent);
            }
            catch (Exception e)
            {
                logger.LogError($"{nameof(NotifyClientUtility)}.{nameof(ExecuteAsync)}() Error handling proximity event: {e}");
            }
        }

        /// <summary>
        /// stoppingToken defaults to none, and HandleProximity calls without one, so a send started
        /// from the event path receives no cancellation token.
        /// </summary>
        private async Task HandleProximityInternal(ProximityChangeEvent proximityChangeEvent, CancellationToken stoppingToken = default)
        {
            logger.LogTrace($"{nameof(NotifyClientUtility)}.{nameof(HandleProximity)}({proximityChangeEvent.Proximity}) started.");
            try
            {
                // Converts to float and formats with the invariant culture so the client always
                // gets a dot as decimal separator: a proximity of 1.5 becomes "1.5" even where the
                // locale would write "1,5".
                string proximityString = Convert.ToSingle(proximityChangeEvent.Proximity).ToString(CultureInfo.InvariantCulture);
                await sendSubscribedEventActionHandler.SendAction(
                    new SendSubscribedEventAction(
                        typeof(NotifyClientUtility), 
                        EventType.Proximity, 
                        FeatureType.SystemHealth, 
                        proximityString, 
                        null
                        ),
                    stoppingToken
                    );
            }
            catch (Exception e)
            {
                logger.LogError($"{nameof(NotifyClientUtility)}.{nameof(HandleProximity)}({proximityChangeEvent.Proximity}) Unable to send notification of proximity change to client. Exception: {e}");
            }
        }

        /// <summary>
        /// Recomputes both registrations from scratch for every options value, so repeated calls
        /// with the same options re-issue the same register or unregister calls.
        /// </summary>
        private async Task HandleOptionsChange(AppOptions newOptions, CancellationToken stoppingToken)
        {
            logger.LogTrace($"{nameof(NotifyClientUtility)}.{nameof(HandleOptionsChange)}() An options change event was detected.");

            try
            {
                // Each event type is checked separately, so one can be enabled while the other is
                // disabled.
                if (newOptions.OkToSubscribeToEvent(EventType.External_Monitor))
                {
                    await externalMonitorEventSource.RegisterEventHandler(HandleExternalMonitor);
                }
                else
                {
                    await externalMonitorEventSource.UnregisterEventHandler(HandleExternalMonitor);
                }
                if (newOptions.OkToSubscribeToEvent(EventType.Proximity))
                {
                    await proximityChangeEventSource.RegisterEventHandler(HandleProximity);
                }
                else
                {
                    await proximityChangeEventSource.UnregisterEventHandler(HandleProximity);
                }
            }
            catch (Exception exception)
            {
                // A failure in any register or unregister call skips the remaining steps for this
                // options value; the error is only logged.
                logger.LogError($"{nameof(NotifyClientUtility)}.{nameof(HandleOptionsChange)}() Error handling options change. Exception: {exception}");
            }
        }
    }
}
