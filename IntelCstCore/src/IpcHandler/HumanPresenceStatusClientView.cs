/*
 * Keeps a cached three-part human presence status (sensor, platform and policy) and serves it both
 * to a get_value command and as pushed Human_Presence_Status events. Human presence events and
 * policy presence events update lastPresenceEvent and policyPresence. Each update recomputes the
 * three statuses through the Get*Status helpers and PresenceLevelToStatus, and when the packet
 * changes it is stored and sent to subscribers as JSON. The command handler, registered in the
 * constructor, reads only the cached packet. A single SemaphoreSlim serializes both event handlers
 * and the command read, so after construction the shared fields are read and written only under
 * it.
 */
using System;
using System.Collections.Generic;

using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using System.Threading;
using Intel.Cst.Ipc;
using Intel.Cst.Client;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.EventSource;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Intel.Cst.Core.ActionHandler;
using Intel.Cst.Core.Action;

namespace Intel.Cst.Core.IpcHandler
{
    class HumanPresenceStatusClientView : BackgroundService
    {
        private readonly ILogger<HumanPresenceStatusClientView> logger;
        private readonly IOptionalEventSource<HumanPresenceEvent> humanPresenceEventSource;
        private readonly IEventSource<PolicyPresenceEvent> policyEventSource;
        private readonly IOptionalEventSource<BiometricPresenceSensorChangeEvent> biometricPresenceSensorChangeEventSource;
        private readonly IExecuteCommandHandler executeCommandHandler;
        private readonly IActionHandler<SendSubscribedEventAction> sendEventHandler;

        /// <summary>
        /// A count of 1 makes this a mutex that async code can await. It is held across
        /// UpdateHumanPresenceSnapshot, including the send, so a second event waits until the
        /// previous packet has gone out.
        /// </summary>
        private readonly SemaphoreSlim eventLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Every status starts as INVALID, which is what the command returns before any event has
        /// been processed.
        /// </summary>
        private HumanPresenceStatusPacket lastStatus = new HumanPresenceStatusPacket(HumanPresenceStatus.INVALID, HumanPresenceStatus.INVALID, HumanPresenceStatus.INVALID);
        /// <summary>
        /// The initial snapshot holds Invalid for both sensors, so GetSensorStatus can index
        /// InternalSensor before the first event arrives and yields INVALID.
        /// </summary>
        private HumanPresenceEvent lastPresenceEvent = new HumanPresenceEvent(new Dictionary<HumanPresenceEvent.Sensor, HumanPresenceEvent.PresenceLevel>()
                {
                    { HumanPresenceEvent.Sensor.HID, HumanPresenceEvent.PresenceLevel.Invalid },
                    { HumanPresenceEvent.Sensor.InternalSensor, HumanPresenceEvent.PresenceLevel.Invalid },
                }, false, null);
        private HumanPresenceEvent.PresenceLevel policyPresence = HumanPresenceEvent.PresenceLevel.Invalid;

        public HumanPresenceStatusClientView(
            ILogger<HumanPresenceStatusClientView> logger,
            IOptionalEventSource<HumanPresenceEvent> humanPresenceEventSource,
            IEventSource<PolicyPresenceEvent> policyEventSource,
            IOptionalEventSource<BiometricPresenceSensorChangeEvent> biometricPresenceSensorChangeEventSource,
            IExecuteCommandHandler executeCommandHandler,
            IActionHandler<SendSubscribedEventAction> sendEventHandler
            )
        {
            this.logger = logger;
            this.humanPresenceEventSource = humanPresenceEventSource;
            this.policyEventSource = policyEventSource;
            this.biometricPresenceSensorChangeEventSource = biometricPresenceSensorChangeEventSource;
            this.executeCommandHandler = executeCommandHandler;

            // Registered in the constructor, so the command can be served before ExecuteAsync
            // attaches the event handlers; until then it answers with the initial INVALID values,
            // provided the sources report active.
            executeCommandHandler.RegisterHandler("get_value HUMAN_PRESENCE_STATUS", new System.Func<String, object, Task<object>>(HandleGetHumanPresenceStatus));
            this.sendEventHandler = sendEventHandler;
        }

        protected async override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            logger.LogTrace($"{nameof(HumanPresenceStatusClientView)}.{nameof(ExecuteAsync)}() started.");

            try
            {
                await RegisterEventHandlers();
                logger.LogTrace($"{nameof(HumanPresenceStatusClientView)}.{nameof(ExecuteAsync)}() initialization complete.");

                await stoppingToken;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                logger.LogError($"{nameof(HumanPresenceStatusClientView)}.{nameof(ExecuteAsync)}() Failed to start due to exception: {ex}");
            }
            finally
            {
                // Runs on cancellation, after a startup failure and after a partial registration
                // alike.
                await UnregisterEventHandlers();
            }

            logger.LogTrace($"{nameof(HumanPresenceStatusClientView)}.{nameof(ExecuteAsync)}() stopped.");
        }

        private async Task<Object?> HandleGetHumanPresenceStatus(String requestorUsername, Object? inputObject)
        {
            if (inputObject == null)
            {
                throw new ArgumentException("Human presence status type must not be null!", nameof(inputObject));
            }

            // Parses the name of the requested type, for example "POLICY" becomes
            // HumanPresenceStatusType.POLICY. Enum.Parse is case-sensitive here and throws
            // ArgumentException for an unknown name, while a numeric string parses even when
            // undefined and is then rejected by the switch default.
            HumanPresenceStatusType requestStatusType = (HumanPresenceStatusType)Enum.Parse(typeof(HumanPresenceStatusType), inputObject.ToString());
            logger.LogTrace($"{nameof(HumanPresenceStatusClientView)}.{nameof(HandleGetHumanPresenceStatus)}() Obtained request for: {requestStatusType}.");
            HumanPresenceStatus status = await GetHumanPresenceStatus(requestStatusType);
            // The enum value is returned boxed as the command's object reply.
            return status;
        }

        private async ValueTask<HumanPresenceStatus> GetHumanPresenceStatus(HumanPresenceStatusType statusType)
        {
            // Taken so the read cannot observe lastStatus while an event handler is replacing it.
            await eventLock.WaitAsync();
            try
            {
                // Both optional sources must report active. The biometric source is only checked
                // here; this class attaches no handler to it.
                if (!(await biometricPresenceSensorChangeEventSource.IsEventActive()) || !(await humanPresenceEventSource.IsEventActive()))
                {
                    throw new ErrorException(new Error()
                    {
                        ErrorType = ErrorType.INTERNAL_ERROR,
                        Description = "Unable to determine HumanPresenceStatus as HumanPresence or BiometricPresenceSensor is not registered!"
                    });
                }

                switch (statusType)
                {
                    case HumanPresenceStatusType.SENSOR:
                        // Each case reads the cached packet rather than recomputing from the
                        // latest events.
                        return lastStatus.SensorStatus;
                    case HumanPresenceStatusType.PLATFORM:
                        return lastStatus.PlatformStatus;
                    case HumanPresenceStatusType.POLICY:
                        return lastStatus.PolicyStatus;
                    default:
                        throw new ArgumentException("Invalid HumanPresenceStatusType!");
                }
            }
            finally{ eventLock.Release(); };

        }

        /// <summary>
        /// Get the sensor presence status for a given presence level.
        /// </summary>
        /// <param name="presenceLevel">Presence level from the HumanPresenceEvents</param>
        /// <returns>Sensor presence status</returns>
        private static HumanPresenceStatus PresenceLevelToStatus(HumanPresenceEvent.PresenceLevel presenceLevel)
        {
            // Invalid and any other level map to INVALID. ENGAGED is never produced here; it comes
            // only from the platform and policy helpers.
            return presenceLevel switch
            {
                HumanPresenceEvent.PresenceLevel.NotPresent => HumanPresenceStatus.NOT_PRESENT,
                HumanPresenceEvent.PresenceLevel.Disengaged => HumanPresenceStatus.DISENGAGED,
                HumanPresenceEvent.PresenceLevel.Present => HumanPresenceStatus.PRESENT,
                _ => HumanPresenceStatus.INVALID,
            };
        }

        /// <summary>
        /// Gets the current sensor-only status.
        /// </summary>
        /// <returns>Current sensor-only status.</returns>
        private HumanPresenceStatus GetSensorStatus()
        {
            HumanPresenceEvent.PresenceLevel sensorPresence = lastPresenceEvent.snapshot[HumanPresenceEvent.Sensor.InternalSensor];
            return PresenceLevelToStatus(sensorPresence);
        }

        /// <summary>
        /// Gets the current platform status.
        /// </summary>
        /// <returns>Current platform status.</returns>
        private HumanPresenceStatus GetPlatformStatus()
        {
            // Both internal sensor and HID for combining
            if (lastPresenceEvent.CombinedPresence == HumanPresenceEvent.PresenceLevel.Present &&
                lastPresenceEvent.snapshot[HumanPresenceEvent.Sensor.InternalSensor] == HumanPresenceEvent.PresenceLevel.Present)
            {
                // Example: a combined level of Present with InternalSensor also Present gives
                // ENGAGED.
                return HumanPresenceStatus.ENGAGED;
            }
            else
            {
                // Otherwise the combined level is mapped directly: combined Present with
                // InternalSensor NotPresent gives PRESENT, and combined Disengaged gives
                // DISENGAGED.
                return PresenceLevelToStatus(lastPresenceEvent.CombinedPresence);
            }
        }

        /// <summary>
        /// Gets the current policy status.
        /// </summary>
        /// <returns>Current policy status.</returns>
        private HumanPresenceStatus GetPolicyStatus()
        {
            // The policy level comes from the last policy event, but the internal sensor level
            // still comes from the last human presence event, so either kind of event can change
            // this result.
            HumanPresenceEvent.PresenceLevel currentPresence = policyPresence;
            if (currentPresence == HumanPresenceEvent.PresenceLevel.Present && lastPresenceEvent.snapshot[HumanPresenceEvent.Sensor.InternalSensor] == HumanPresenceEvent.PresenceLevel.Present)
            {
                return HumanPresenceStatus.ENGAGED;
            }

            // Example: policy Present with InternalSensor Invalid gives PRESENT, and policy
            // Invalid gives INVALID.
            return PresenceLevelToStatus(currentPresence);
        }

        /// <summary>
        /// Update the current presence levels snapshot.
        /// </summary>
        private async Task UpdateHumanPresenceSnapshot()
        {
            // The argument order is policy, sensor, platform. Callers must hold eventLock, because
            // this method reads and writes the shared fields.
            HumanPresenceStatusPacket newStatus = new HumanPresenceStatusPacket(GetPolicyStatus(), GetSensorStatus(), GetPlatformStatus());

            // A send happens only when the new packet compares unequal to the cached one, so
            // events that leave all three statuses unchanged produce no notification.
            if (lastStatus != newStatus)
            {
                // The cache is replaced before sending, so even if the send fails, the new status
                // is what the command returns.
                lastStatus = newStatus;
                await sendEventHandler.SendAction(new SendSubscribedEventAction(
                    typeof(HumanPresenceStatusClientView),
                    EventType.Human_Presence_Status,
                    FeatureType.SystemHealth,
                    JsonConvert.SerializeObject(lastStatus),
                    null
                    ));
            }
        }

        /// <summary>
        /// WaitAsync sits outside the try so that Release in finally runs only after the lock was
        /// actually acquired; the catch keeps failures from leaving an async void method that
        /// nobody awaits.
        /// </summary>
        private async void HandleHumanPresenceChange(object? sender, HumanPresenceEvent presenceEvent)
        {
            await eventLock.WaitAsync();
            try
            {
                logger.LogTrace($"{nameof(HumanPresenceStatusClientView)}.{nameof(HandleHumanPresenceChange)}() Got new presence (combined): {presenceEvent.CombinedPresence}.");

                // The whole event replaces the previous one, including the per-sensor snapshot
                // that the status helpers index.
                lastPresenceEvent = presenceEvent;
                await UpdateHumanPresenceSnapshot();

            }
            catch (Exception exception)
            {
                logger.LogError($"{nameof(HumanPresenceStatusClientView)}.{nameof(HandlePolicyPresenceChange)}() Failed to update human presence: {exception}.");
            }
            finally
            {
                eventLock.Release();
            }
        }

        private async void HandlePolicyPresenceChange(object? sender, PolicyPresenceEvent presenceEvent)
        {
            await eventLock.WaitAsync();
            try
            {
                logger.LogTrace($"{nameof(HumanPresenceStatusClientView)}.{nameof(HandlePolicyPresenceChange)}() Got new presence: {presenceEvent.newPolicyPresenceLevel}.");

                // Only the policy level is stored; the presence event cached by the other handler
                // is reused in the recomputation.
                policyPresence = presenceEvent.newPolicyPresenceLevel;
                await UpdateHumanPresenceSnapshot();

            }
            catch (Exception exception)
            {
                logger.LogError($"{nameof(HumanPresenceStatusClientView)}.{nameof(HandlePolicyPresenceChange)}() Failed to update policy presence: {exception}.");
            }
            finally
            {
                eventLock.Release();
            }
        }

        /// <summary>
        /// Human presence uses the optional registration API that matches its IOptionalEventSource
        /// field, while policy presence uses the plain one.
        /// </summary>
        private async Task RegisterEventHandlers()
        {
            await humanPresenceEventSource.RegisterOptionalEventHandler(HandleHumanPresenceChange);
            await policyEventSource.RegisterEventHandler(HandlePolicyPresenceChange);
        }

        private async Task UnregisterEventHandlers()
        {
            // Called from ExecuteAsync's finally, so it also runs when registration threw partway
            // through.
            await humanPresenceEventSource.UnregisterOptionalEventHandler(HandleHumanPresenceChange);
            await policyEventSource.UnregisterEventHandler(HandlePolicyPresenceChange);
        }
    }
}
