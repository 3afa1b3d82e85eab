/*
 * Forwards subscribed events, feature errors and enable/disable success results to IPC clients:
 * first to the current user, then also to the default global mode user when that is a different
 * user. When the background service runs, it registers for connected standby events. While in
 * connected standby, non-passthrough events and enable/disable errors are held in a cache keyed by
 * event type, which keeps only the latest action per key. On standby exit the cache is swapped for
 * an empty one and its entries are sent together. One semaphore serialises sending: event and
 * error sends wait at most three seconds for it, while the standby-exit flush waits without a
 * limit.
 */
using Intel.Cst.Client;
using Intel.Cst.Core.Action;
using Intel.Cst.Core.Conf;
using Intel.Cst.Core.EventSource;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Ipc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Core.ActionHandler
{
    /// <summary>
    /// Each action type has its own SendAction overload; success actions bypass both the standby
    /// cache and the notification lock, while event and error actions go through both.
    /// </summary>
    internal class NotifyClientActionHandler : BackgroundService, IActionHandler<SendSubscribedEventAction>, IActionHandler<SendErrorAction>, IActionHandler<SendEnableDisableSuccessAction>
    {
        /// <summary>
        /// Used only when waiting for csNotificationLock in
        /// ExecuteWithCsNotificationLockAndTimeout; the standby-exit flush does not apply it.
        /// </summary>
        private const int NOTIFICATION_TIMEOUT_SECONDS = 3; //Tied to existing IPC_TIMEOUT, a client may send notification while CST is locking, the client will timeout...

        private readonly ILogger<NotifyClientActionHandler> logger;
        private readonly WelnoBexIpcServer cstIpcServer;
        private readonly IUserUtility userUtility;
        private readonly IConfigProvider<AppOptions> appOptions;
        private readonly IEventSource<ConnectedStandbyEvent> connectedStandbyEventSource;

        /// <summary>
        /// Starts false, so every action is sent directly until a standby-entering event arrives;
        /// HandleConnectedStandby rewrites it on each non-null standby event.
        /// </summary>
        private bool inConnectedStandby;
        /// <summary>
        /// Only these two error types are ever cached during standby. They are stored under an
        /// event type key, so a cached error shares a slot with a subscribed event of the same
        /// type, and whichever arrives later replaces the other.
        /// </summary>
        private readonly ConcurrentDictionary<ErrorType, EventType> errorToEventMap =
            new()
            {
                [ErrorType.EnableFailed] = EventType.EnablingEventTriggerFailed,
                [ErrorType.DisableFailed] = EventType.DisablingEventTriggerFailed
            };
        /// <summary>
        /// Events in this list bypass the standby check and are sent immediately, so they never
        /// enter the cache.
        /// </summary>
        private readonly List<EventType> passthroughEvents =
            new()
            {
                EventType.PolicyComplianceRequestFailure, //IoT hotswap related
                EventType.EnablingContinuousError,
                EventType.DisablingContinuousError,
                EventType.ComplianceStateChanged, //OTA driver related
                EventType.RequestFailure, //OTA driver related
                EventType.CapabilitiesChanged
            };
        /// <summary>
        /// Guards both AddOrUpdate and the swap of eventSourceCache, so an action cannot be added
        /// to the dictionary that the flush has already taken.
        /// </summary>
        private readonly object cacheLock = new(); //When updating CS stuff
        /// <summary>
        /// Has a single permit and is held both for each direct send and for the whole standby-exit
        /// flush, so a direct send must wait until the cached notifications have been sent.
        /// </summary>
        private readonly SemaphoreSlim csNotificationLock = new(1, 1); //When firing notifications
        /// <summary>
        /// Not readonly because HandleConnectedStandby replaces the whole dictionary on standby
        /// exit instead of clearing it.
        /// </summary>
        private ConcurrentDictionary<EventType, AbstractAction> eventSourceCache = new(); //Used to save notifications during a CS transition period

        public NotifyClientActionHandler(ILogger<NotifyClientActionHandler> logger, WelnoBexIpcServer cstIpcServer, IConfigProvider<AppOptions> appOptions, IUserUtility userUtility, IEventSource<ConnectedStandbyEvent> connectedStandbyEventSource)
        {
            this.logger = logger;
            this.cstIpcServer = cstIpcServer;
            this.appOptions = appOptions;
            this.userUtility = userUtility;
            this.connectedStandbyEventSource = connectedStandbyEventSource;
        }

        //Runs the function while holding the CS notification lock, throws a TimeoutException if the lock is not acquired in time.
        private async Task ExecuteWithCsNotificationLockAndTimeout(Func<Task> function, CancellationToken stoppingToken)
        {
            // Waits up to three seconds; a false result means a timeout, while cancellation of
            // stoppingToken throws OperationCanceledException, which callers treat as a general
            // failure rather than a timeout.
            bool lockTaken = await csNotificationLock.WaitAsync(TimeSpan.FromSeconds(NOTIFICATION_TIMEOUT_SECONDS), stoppingToken);
            if (lockTaken)
            {
                try
                {
                    await function();
                }
                finally
                {
                    // Released in finally so that a send that throws does not keep the only
                    // permit, which would make every later send time out.
                    csNotificationLock.Release();
                }
            }
            else
            {
                // Caught by the SendAction overloads and turned into a false return instead of an
                // error.
                throw new TimeoutException();
            }
        }

        //Sends a client notification if the event is a passthrough or if we are not in CS.
        //Otherwise, put it in the event cache for after CS transition period
        public async ValueTask<bool> SendAction(SendSubscribedEventAction actionToTake, CancellationToken stoppingToken = default)
        {
            // Control flow: either send now under the lock, or cache the action for standby exit;
            // a timeout returns false, and any other exception is logged and rethrown.
            logger.LogTrace("{ClassName}.{MethodName}({FeatureToSend}.{Event}) started", nameof(NotifyClientActionHandler), nameof(SendAction), actionToTake.FeatureToSend, actionToTake.EventToSend);
            try
            {
                // During CS, same events may be triggered multiple times and we should only send the last one
                if (!inConnectedStandby || passthroughEvents.Contains(actionToTake.EventToSend))
                {
                    // Example: with inConnectedStandby true, CapabilitiesChanged still takes this
                    // path because it is a passthrough event.
                    await ExecuteWithCsNotificationLockAndTimeout(() => SendSubscribedEvent(actionToTake), stoppingToken);
                }
                else
                {
                    // Two actions with the same EventToSend during one standby period leave only
                    // the second one in the cache, so only one notification goes out on exit.
                    lock (cacheLock)
                    {
                        eventSourceCache.AddOrUpdate(actionToTake.EventToSend, actionToTake, (_, _) => actionToTake);
                    }
                }
            }
            catch (TimeoutException)
            {
                logger.LogWarning("{ClassName}.{MethodName}({FeatureToSend}.{Event}) Timed out when sending client notification! Event will be lost...", nameof(NotifyClientActionHandler), nameof(SendAction), actionToTake.FeatureToSend, actionToTake.EventToSend);
                // Only the lock wait can time out; a slow send while holding the lock does not
                // trigger this path.
                return false; //Let retry handle resending if needed
            }
            catch (Exception e)
            {
                logger.LogError(e, "{ClassName}.{MethodName}({FeatureToSend}.{Event}) Sending client notification failed: {Exception}", nameof(NotifyClientActionHandler), nameof(SendAction), actionToTake.FeatureToSend, actionToTake.EventToSend, e);
                throw;
            }

            logger.LogTrace("{ClassName}.{MethodName}({FeatureToSend}.{Event}) ended", nameof(NotifyClientActionHandler), nameof(SendAction), actionToTake.FeatureToSend, actionToTake.EventToSend);
            // Also returned when the action was only cached; in that case it is actually sent
            // later, when standby exits.
            return true;
        }

        //Sends enable/disable success notifications
        public async ValueTask<bool> SendAction(SendEnableDisableSuccessAction actionToTake, CancellationToken stoppingToken = default)
        {
            // No standby check, no lock and no timeout here, so success results go out immediately
            // even during standby or while a flush holds the lock.
            logger.LogTrace("{ClassName}.{MethodName}({Feature}, {Response}) started", nameof(NotifyClientActionHandler), nameof(SendAction), actionToTake.FeatureToSend, actionToTake.ResponseToSend);
            try
            {
                await SendEnableDisableSuccessNotification(actionToTake.ResponseToSend, actionToTake.FeatureToSend);
            }
            catch (Exception e)
            {
                logger.LogError(e, "{ClassName}.{MethodName}({Feature}, {Response}) Sending client notification failed: {Exception}", nameof(NotifyClientActionHandler), nameof(SendAction), actionToTake.FeatureToSend, actionToTake.ResponseToSend, e);
                throw;
            }

            logger.LogTrace("{ClassName}.{MethodName}({Feature}, {Response}) ended", nameof(NotifyClientActionHandler), nameof(SendAction), actionToTake.FeatureToSend, actionToTake.ResponseToSend);
            return true;
        }

        //Sends or caches errors during CS
        public async ValueTask<bool> SendAction(SendErrorAction actionToTake, CancellationToken stoppingToken = default)
        {
            logger.LogTrace("{ClassName}.{MethodName}({Feature}, {Error}) started", nameof(NotifyClientActionHandler), nameof(SendAction), actionToTake.FeatureToSend, actionToTake.ErrorToSend);
            try
            {
                // During CS, errors related to (dis)enabling are cached, as the scope might not be known yet
                if (!inConnectedStandby || !errorToEventMap.ContainsKey(actionToTake.ErrorToSend))
                {
                    // Error types other than EnableFailed and DisableFailed are sent immediately
                    // even during standby.
                    await ExecuteWithCsNotificationLockAndTimeout(() => SendErrorNotification(actionToTake.ErrorToSend, actionToTake.FeatureToSend, actionToTake.ErrorDescription), stoppingToken);
                }
                else
                {
                    lock (cacheLock)
                    {
                        // Example: EnableFailed is stored under EnablingEventTriggerFailed, so a
                        // second EnableFailed in the same standby period replaces the first one.
                        eventSourceCache.AddOrUpdate(errorToEventMap[actionToTake.ErrorToSend], actionToTake, (_, _) => actionToTake);
                    }
                }
            }
            catch (TimeoutException)
            {
                logger.LogWarning("{ClassName}.{MethodName}({FeatureToSend},{Error}) Timed out when sending client notification! Error will be lost...", nameof(NotifyClientActionHandler), nameof(SendAction), actionToTake.FeatureToSend, actionToTake.ErrorToSend);
                // A cached error never reaches this path; it returns true at once and is sent on
                // standby exit.
                return false; //Let retry handle resending if needed
            }
            catch (Exception e)
            {
                logger.LogError(e, "{ClassName}.{MethodName}({Feature}, {Error}) Failed to send client notification: {Exception}", nameof(NotifyClientActionHandler), nameof(SendAction), actionToTake.FeatureToSend, actionToTake.ErrorToSend, e);
                throw;
            }

            logger.LogTrace("{ClassName}.{MethodName}({Feature}, {Error}) ended", nameof(NotifyClientActionHandler), nameof(SendAction), actionToTake.FeatureToSend, actionToTake.ErrorToSend);
            return true;
        }

        /// <summary>
        /// Registers the standby handler and then stays pending on stoppingToken; cancellation ends
        /// up in the empty catch, other errors are logged, and the handler is unregistered in
        /// finally in both cases.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            logger.LogTrace("NotifyClientActionHandler.ExecuteAsync() started");
            
            try
            {
                await connectedStandbyEventSource.RegisterEventHandler(HandleConnectedStandby);
                // The handler stays registered only while this await is pending.
                await stoppingToken;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                logger.LogError(e, "{ClassName}.{MethodName}() Failed to register for events! {Exception}", nameof(NotifyClientActionHandler), nameof(ExecuteAsync), e);
            }
            finally
            {
                // Runs even if registration threw, so unregistering must tolerate a handler that
                // was never added.
                await connectedStandbyEventSource.UnregisterEventHandler(HandleConnectedStandby);
            }

            logger.LogTrace("NotifyClientActionHandler.ExecuteAsync() stopped");
        }

        //On CS exit, fire all cached notifications
        private async void HandleConnectedStandby(object? sender, ConnectedStandbyEvent? connectedStandbyEvent)
        {
            // Null events are ignored and leave inConnectedStandby unchanged.
            if (connectedStandbyEvent != null)
            {
                logger.LogTrace("{ClassName}.{MethodName}({EnteredConnectedStandby}) started", nameof(NotifyClientActionHandler), nameof(HandleConnectedStandby), connectedStandbyEvent.enteredConnectedStandby);
                // Entering standby only sets the flag so that later actions are cached; only the
                // exit branch below sends anything.
                inConnectedStandby = connectedStandbyEvent.enteredConnectedStandby;
                if (!connectedStandbyEvent.enteredConnectedStandby)
                {
                    ConcurrentDictionary<EventType, AbstractAction> notificationsToSend;
                    lock (cacheLock)
                    {
                        // After the swap, new cached actions go to the fresh dictionary, and the
                        // taken one belongs to this flush alone.
                        notificationsToSend = eventSourceCache;
                        eventSourceCache = new();
                    }

                    List<Task> notifications = new();
                    // Waits with no timeout or token, so direct sends arriving during the flush
                    // may hit their three-second limit and return false.
                    await csNotificationLock.WaitAsync();
                    try
                    {
                        // All entries are started concurrently; enumeration order is not
                        // guaranteed to match the order in which they were cached.
                        foreach (var action in notificationsToSend)
                        {
                            // Only subscribed event and error actions are ever put in the cache,
                            // so these two cases cover every entry.
                            switch (action.Value)
                            {
                                case SendSubscribedEventAction sendSubscribedEventAction:
                                    notifications.Add(SendSubscribedEvent(sendSubscribedEventAction));
                                    break;
                                case SendErrorAction sendErrorAction:
                                    notifications.Add(SendErrorNotification(sendErrorAction.ErrorToSend, sendErrorAction.FeatureToSend, sendErrorAction.ErrorDescription));
                                    break;
                            }
                        }
                        // If any send fails, WhenAll rethrows; the failure is logged only at trace
                        // level, and the taken entries are not put back.
                        await Task.WhenAll(notifications);
                    }
                    catch (Exception e)
                    {
                        logger.LogTrace(e, "{ClassName}.{MethodName}({EnteredConnectedStandby}) Failed to send updates on CS exit! {Exception}", nameof(NotifyClientActionHandler), nameof(HandleConnectedStandby), connectedStandbyEvent.enteredConnectedStandby, e);
                    }
                    finally
                    {
                        //no cancellation here as we should always reset
                        csNotificationLock.Release();
                    }
                }
            }
        }

        //Generic OSE notification send logic
        private async Task SendGenericNotification(Func<string, Task> localNotification, Func<Task> globalNotification, string message)
        {
            // Read once and used both for the local send and for the comparison with the global
            // mode user.
            var currentUser = userUtility.GetCurrentUserId();
            try
            {
                // NoConnectionException only means no client is connected for that user and is
                // logged at trace level; any other exception still propagates after the finally
                // block.
                await localNotification(currentUser);
                logger.LogInformation("{ClassName}.{MethodName}() Sent local client notification {DebugMessage}", nameof(NotifyClientActionHandler), nameof(SendSubscribedEventNotification), message);
            }
            catch (NoConnectionException)
            {
                logger.LogTrace($"{nameof(NotifyClientActionHandler)}.{nameof(SendSubscribedEventNotification)}() No local client connected, not sending event");
            }
            finally
            {
                // Send to user and global in the case that we're using local service mode.
                if (currentUser != userUtility.DefaultGlobalModeUser)
                {
                    // Sits in finally, so the global send is still attempted after a local
                    // failure; an exception thrown here replaces the earlier one. When the current
                    // user is the global mode user, only one send happens.
                    try
                    {
                        await globalNotification();
                        logger.LogInformation("{ClassName}.{MethodName}() Sent global client notification {Message}", nameof(NotifyClientActionHandler), nameof(SendSubscribedEventNotification), message);
                    }
                    catch (NoConnectionException)
                    {
                        logger.LogTrace($"{nameof(NotifyClientActionHandler)}.{nameof(SendSubscribedEventNotification)}() No global mode client connected, not sending event");
                    }
                }
            }
        }

        /// <summary>
        /// Config is read at send time, so a cached event is filtered by the settings in force on
        /// standby exit rather than those in force when it was cached.
        /// </summary>
        private async Task SendSubscribedEvent(SendSubscribedEventAction actionToTake)
        {
            var appConfig = appOptions.GetConfig();
            // Events without a subscription name bypass the EnabledEvents filter; an event whose
            // name is missing from EnabledEvents is only traced.
            if (!EventTypeMap.EventSubscriptionNames.ContainsKey(actionToTake.EventToSend))
            {
                //Always send non-customer facing events
                await SendSubscribedEventNotification(actionToTake.EventToSend, actionToTake.FeatureToSend, actionToTake.NotificationPayload);
            }
            else if (appConfig.EnabledEvents.Contains(EventTypeMap.EventSubscriptionNames[actionToTake.EventToSend]))
            {
                //Send event to subscribed users if user has not disabled it
                await SendSubscribedEventNotification(actionToTake.EventToSend, actionToTake.FeatureToSend, actionToTake.NotificationPayload);
            }
            else
            {
                logger.LogTrace("{ClassName}.{MethodName}() Event {Event} disabled by client", nameof(NotifyClientActionHandler), nameof(SendSubscribedEvent), actionToTake.EventToSend);
            }
        }

        /// <summary>
        /// The local send targets the current user and the global send targets the default global
        /// mode user; the event name serves as the log message.
        /// </summary>
        private async Task SendSubscribedEventNotification(EventType eventToSend, FeatureType featureToSend, string payload)
        {
            await SendGenericNotification(
                currentUser => cstIpcServer.SendEventNotification(currentUser, eventToSend, featureToSend, payload),
                () => cstIpcServer.SendEventNotification(userUtility.DefaultGlobalModeUser, eventToSend, featureToSend, payload),
                eventToSend.ToString());
        }

        /// <summary>
        /// Same pattern for success results, logged as Feature.Response.
        /// </summary>
        private async Task SendEnableDisableSuccessNotification(ResponseType responseToSend, FeatureType featureType)
        {
            await SendGenericNotification(
                currentUser => cstIpcServer.ReportFeatureSuccess(currentUser, featureType, responseToSend),
                () => cstIpcServer.ReportFeatureSuccess(userUtility.DefaultGlobalModeUser, featureType, responseToSend),
                featureType.ToString() + "." + responseToSend.ToString());
        }

        private async Task SendErrorNotification(ErrorType errorToSend, FeatureType featureType, string? errorDescription)
        {
            // A single Error object is built and shared by both the local and global sends, logged
            // as Feature.ErrorType.
            var errorObject = new Error()
            {
                ErrorType = errorToSend,
                Description = errorDescription
            };
            await SendGenericNotification(
                currentUser => cstIpcServer.ReportFeatureError(currentUser, featureType, errorObject),
                () => cstIpcServer.ReportFeatureError(userUtility.DefaultGlobalModeUser, featureType, errorObject),
                featureType.ToString() + "." + errorToSend.ToString());
        }
    }
}
