/*
 * Tracks whether the vision sensor's human presence readings agree with HID presence, and
 * publishes a SensorCorrelationEvent whenever correlationIsPositive changes. The sensor status,
 * human presence and HID handlers, the options change callback and the reset timer callback all
 * change the shared state only while holding stateLock. Correlation turns negative when a vision
 * sensor reports no user attention while HID reports Present and the HID cooldown has completed.
 * It returns to positive in these cases: the sensor reports Present, a non-vision sensor becomes
 * active, the options change, or the reset timer runs out after HID has gone NotPresent.
 * TryEnableSubscriptions connects all the inputs and TryReleaseSubscriptions disconnects them and
 * disposes the options listener.
 */
using System;
using System.Threading.Tasks;
using Intel.Cst.Core.Bus;
using Intel.Cst.Core.Conf;
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Microsoft.Extensions.Logging;
using static Intel.Cst.Core.SensorEvent.HumanPresenceEvent;

namespace Intel.Cst.Core.EventSource.Composite
{
    /// <summary>
    /// The ApplicationFeature determines if environmental HID presence events should be ignored based on
    /// correlation between the sensor status, directed user presence, and HID presence.  This class notifies users
    /// of correlation changes to avoid local behavior changes as correlation is changing or lost because of false user presence events.
    /// </summary>
    class SensorCorrelationEventSource : BaseEventSourceV2<SensorCorrelationEvent>
    {
        /// <summary>
        /// Cooldown length passed to correlationHidCooldown.Start, in the same units as
        /// correlationResetInterval.
        /// </summary>
        private const int CORRELATION_HID_COOLDOWN = 3000;
        private readonly ILoggerFactory loggerFactory;
        private readonly IEventSource<BiometricPresenceSensorChangeEvent> sensorChangeEventSource;
        private readonly IEventSource<HumanPresenceEvent> humanPresenceEventSource;
        private readonly IEventSource<HidPresenceEvent> hidEventSource;
        private readonly IConfigProvider<AppOptions> options;
        /// <summary>
        /// When this timer completes, it calls OnCorrelationTimerExpired, which restores positive
        /// correlation.
        /// </summary>
        private readonly IClockTimer correlationResetTimer;
        /// <summary>
        /// This timer has no callback; the code only reads its Completed flag in HandleHidEvent, to
        /// ignore HID Present reports for a short time after attention is lost.
        /// </summary>
        private readonly IClockTimer correlationHidCooldown;
        /// <summary>
        /// Placeholder until the first human presence event arrives. HandleHidEvent and
        /// HandleHumanPresence compare against this previous event, so it is replaced only after a
        /// new event has been evaluated.
        /// </summary>
        private HumanPresenceEvent lastHumanPresence = new HumanPresenceEvent(new(), false);
        /// <summary>
        /// Starting at Invalid lets the first HID NotPresent report count as a change away from
        /// presence, the same as a change from Present.
        /// </summary>
        private PresenceLevel lastHidPresence = PresenceLevel.Invalid;
        private BiometricPresenceSensor sensorStatus = BiometricPresenceSensor.Invalid;
        private bool correlationIsPositive = true;
        /// <summary>
        /// Replaced with CorrelationResetTime on each options change. When it is zero,
        /// SetNegativeCorrelation never switches to negative.
        /// </summary>
        private int correlationResetInterval = 120000;
        private ISubscription<AppOptions>? optionsMonitor;
        /// <summary>
        /// Starts with a null logger factory, is rebuilt in TryEnableSubscriptions and is set back
        /// to null in TryReleaseSubscriptions.
        /// </summary>
        private CallbackContainer? callbackContainer = new(null);

        public SensorCorrelationEventSource(ILoggerFactory loggerFactory, IClockTimerFactory clockTimerFactory,
            IEventSource<BiometricPresenceSensorChangeEvent> sensorChangeEventSource,
            IEventSource<HumanPresenceEvent> humanPresenceEventSource,
            IEventSource<HidPresenceEvent> hidEventSource,
            IConfigProvider<AppOptions> options) : base(loggerFactory)
        {
            this.loggerFactory = loggerFactory;
            this.sensorChangeEventSource = sensorChangeEventSource;
            this.humanPresenceEventSource = humanPresenceEventSource;
            this.hidEventSource = hidEventSource;
            this.options = options;
            this.correlationResetTimer = clockTimerFactory.CreateClockTimer("ApplicationFeature", "CorrelationResetTimer", OnCorrelationTimerExpired);
            this.correlationHidCooldown = clockTimerFactory.CreateClockTimer("ApplicationFeature", "CorrelationHidCooldownTimer");
        }

        private async void HandleSensorStatus(object? sender, BiometricPresenceSensorChangeEvent? sensorChangeEvent)
        {
            // Null events return before the lock is taken, so they change no state.
            if (sensorChangeEvent == null)
            {
                return;
            }

            await stateLock.WaitAsync();
            try
            {
                logger.LogTrace($"{nameof(SensorCorrelationEventSource)}.{nameof(HandleSensorStatus)}({sensorChangeEvent.sensor}) Starting...");
                sensorStatus = sensorChangeEvent.sensor;
                // With a non-vision sensor there are no vision readings to compare against HID, so
                // a negative correlation is cleared right away.
                if (sensorStatus.IsNonVision() && !correlationIsPositive)
                {
                    await SetPositiveCorrelation();
                }
            }
            catch (Exception e)
            {
                logger.LogError($"{nameof(SensorCorrelationEventSource)}.{nameof(HandleSensorStatus)}({sensorChangeEvent}) Error handling sensor change event: {e}");
            }
            finally
            {
                stateLock.Release();
            }
        }

        private async void HandleHidEvent(object? sender, HidPresenceEvent? hidPresenceEvent)
        {
            if (hidPresenceEvent == null)
            {
                return;
            }

            await stateLock.WaitAsync();
            try
            {
                // Starts the reset countdown only on an edge. Correlation must be negative, HID
                // must just have changed to NotPresent from Present or Invalid, and the last
                // sensor reading must show no attention. A repeated NotPresent report does not
                // start it, because lastHidPresence is already NotPresent.
                if (!correlationIsPositive
                    && hidPresenceEvent.PresenceLevel == PresenceLevel.NotPresent
                    && lastHidPresence is PresenceLevel.Invalid or PresenceLevel.Present
                    && NoUserAttention(lastHumanPresence))
                {
                    logger.LogTrace($"{nameof(SensorCorrelationEventSource)}.{nameof(HandleHidEvent)}({hidPresenceEvent.PresenceLevel}) Starting correlation reset timer...");
                    await StartCorrelationResetTimer();
                }
                else if (sensorStatus.IsVision() 
                    && NoUserAttention(lastHumanPresence) 
                    && hidPresenceEvent.PresenceLevel == PresenceLevel.Present
                    && correlationHidCooldown.Completed)
                {
                    // The sensor reports no user attention, yet HID reports a present user;
                    // this mismatch is treated as a negative correlation.
                    logger.LogTrace($"{nameof(SensorCorrelationEventSource)}.{nameof(HandleHidEvent)}({hidPresenceEvent.PresenceLevel}) Negative correlation detected!");
                    // Cancels any pending reset so the new negative state is not restored to
                    // positive by an older countdown.
                    await correlationResetTimer.Cancel();
                    SetNegativeCorrelation();
                }
                // Recorded after both checks whichever branch ran, so the next HID event can
                // detect a transition.
                lastHidPresence = hidPresenceEvent.PresenceLevel;
            }
            catch (Exception e)
            {
                logger.LogError($"{nameof(SensorCorrelationEventSource)}.{nameof(HandleHidEvent)}({hidPresenceEvent}) Error handling HID event: {e}");
            }
            finally
            {
                stateLock.Release();
            }
        }

        private void SetNegativeCorrelation()
        {
            // Does nothing if correlation is already negative, so no duplicate event is sent, or
            // if the reset interval is zero.
            if (correlationIsPositive && correlationResetInterval != 0)
            {
                logger.LogTrace($"{nameof(SensorCorrelationEventSource)}.{nameof(SetNegativeCorrelation)}() Correlation changed to negative!");
                correlationIsPositive = false;
                this.OnStateUpdated(new SensorCorrelationEvent(correlationIsPositive));
            }
        }

        private async Task SetPositiveCorrelation()
        {
            logger.LogTrace($"{nameof(SensorCorrelationEventSource)}.{nameof(SetPositiveCorrelation)}() Correlation changed to positive!");
            // The timer is cancelled only when it is still running.
            if (!correlationResetTimer.Completed)
            {
                await correlationResetTimer.Cancel();
            }
            // Sets positive and publishes without checking the current value; the callers test
            // !correlationIsPositive first so that no duplicate event is sent.
            correlationIsPositive = true;
            this.OnStateUpdated(new SensorCorrelationEvent(correlationIsPositive));
        }

        private async Task StartCorrelationResetTimer()
        {
            // The timer starts only if it is not already running, so a second trigger keeps the
            // first deadline instead of pushing it back.
            if (correlationResetTimer.Completed)
            {
                await correlationResetTimer.Start(correlationResetInterval);
            }
        }

        private async void HandleHumanPresence(object? sender, HumanPresenceEvent? humanPresenceEvent)
        {
            if (humanPresenceEvent == null)
            {
                return;
            }

            await stateLock.WaitAsync();
            try
            {
                logger.LogTrace($"{nameof(SensorCorrelationEventSource)}.{nameof(HandleHumanPresence)}({humanPresenceEvent.SensorPresence}) Starting...");
                bool newCorrelation;
                // The branches are tested in order and the first match wins. A Present reading or
                // a non-vision sensor always makes the correlation positive and stops both timers.
                if (humanPresenceEvent.SensorPresence == PresenceLevel.Present || sensorStatus.IsNonVision())
                {
                    await correlationResetTimer.Cancel();
                    await correlationHidCooldown.Cancel();
                    newCorrelation = true;
                }
                else if (humanPresenceEvent.SensorPresence == PresenceLevel.Invalid || sensorStatus.IsInvalid())
                {
                    // An Invalid reading or an invalid sensor keeps whatever correlation is
                    // current.
                    newCorrelation = correlationIsPositive;
                }
                else if (lastHumanPresence.SensorPresence is PresenceLevel.Invalid or PresenceLevel.Present
                    && NoUserAttention(humanPresenceEvent))
                {
                    // When entering no user attention from a present state, start the HID cooldown timer to
                    // ignore HID NotPresent events for a short time.  
                    await correlationHidCooldown.Start(CORRELATION_HID_COOLDOWN);
                    // This branch also makes the correlation positive if it was negative.
                    newCorrelation = true;
                }
                else  // we are not present and sensor is not invalid or nonvision
                {
                    // A loss of attention that continues keeps a negative correlation. The reset
                    // countdown runs only while HID also shows NotPresent; otherwise the countdown
                    // is cancelled.
                    if (!correlationIsPositive)
                    {
                        newCorrelation = false;
                        if (NoUserAttention(humanPresenceEvent)
                            && lastHidPresence == PresenceLevel.NotPresent)
                        {
                            logger.LogTrace($"{nameof(SensorCorrelationEventSource)}.{nameof(HandleHumanPresence)}({humanPresenceEvent.SensorPresence}) Starting correlation reset timer if not already started...");
                            await StartCorrelationResetTimer();
                        }
                        else
                        {
                            await correlationResetTimer.Cancel();
                        }
                    }
                    else
                    {
                        newCorrelation = true;
                    }
                }

                // Stored after the decision, so the checks above compare against the previous
                // reading.
                lastHumanPresence = humanPresenceEvent;

                // An event is published only when the computed value differs from the current one.
                if (this.correlationIsPositive != newCorrelation)
                {
                    logger.LogTrace($"{nameof(SensorCorrelationEventSource)}.{nameof(HandleHumanPresence)}() Correlation changed to {(newCorrelation ? "positive" : "negative")}!");
                    this.correlationIsPositive = newCorrelation;
                    this.OnStateUpdated(new SensorCorrelationEvent(this.correlationIsPositive));
                }
            }
            catch (Exception e)
            {
                logger.LogError($"{nameof(SensorCorrelationEventSource)}.{nameof(HandleHumanPresence)}({humanPresenceEvent}) Error handling human presence event: {e}");
            }
            finally
            {
                stateLock.Release();
            }
        }

        private static bool NoUserAttention(HumanPresenceEvent presenceEvent)
        {
            // Both NotPresent and Unknown count as no user attention; Present and Invalid do not.
            return presenceEvent.SensorPresence is PresenceLevel.NotPresent or PresenceLevel.Unknown;
        }

        /// <summary>
        /// Runs as the reset timer callback, outside the event handlers. It takes stateLock, so it
        /// cannot change state while a handler is running. It has no catch block, so exceptions
        /// pass to the timer.
        /// </summary>
        private async Task OnCorrelationTimerExpired()
        {
            logger.LogTrace($"{nameof(SensorCorrelationEventSource)}.{nameof(OnCorrelationTimerExpired)}() Correlation timer expired, resetting correlation!");
            await stateLock.WaitAsync();
            try
            {
                if (!correlationIsPositive)
                {
                    await SetPositiveCorrelation();
                }
            }
            finally
            {
                stateLock.Release();
            }
        }

        private async Task HandleOptionsChange(AppOptions newOptions)
        {
            await stateLock.WaitAsync();
            try
            {
                logger.LogTrace($"{nameof(SensorCorrelationEventSource)}.{nameof(HandleOptionsChange)}() An options change event was detected.");
                // Refreshes the reset interval from the options provider. Any options change also
                // clears a negative correlation.
                correlationResetInterval = options.GetConfig("").CorrelationResetTime;
                if (!correlationIsPositive)
                {
                    await SetPositiveCorrelation();
                }
            }
            catch (Exception e)
            {
                logger.LogError($"{nameof(SensorCorrelationEventSource)}.{nameof(HandleOptionsChange)}() Error handling options change: {e}!");
            }
            finally
            {
                stateLock.Release();
            }
        }

        protected override SensorCorrelationEvent CurrentStatus()
        {
            // Built from correlationIsPositive without taking stateLock.
            var currentStatus = new SensorCorrelationEvent(correlationIsPositive);
            return currentStatus;
        }

        protected override async Task TryEnableSubscriptions()
        {
            // Each registration suppresses and logs its own exception, so one failed source does
            // not stop the others or the options listener from being set up.
            await sensorChangeEventSource.RegisterEventHandler(HandleSensorStatus).SuppressAndLogException(logger, $"{nameof(SensorCorrelationEventSource)}.{nameof(TryEnableSubscriptions)}", "Failed to register:");
            await humanPresenceEventSource.RegisterEventHandler(HandleHumanPresence).SuppressAndLogException(logger, $"{nameof(SensorCorrelationEventSource)}.{nameof(TryEnableSubscriptions)}", "Failed to register:");
            await hidEventSource.RegisterEventHandler(HandleHidEvent).SuppressAndLogException(logger, $"{nameof(SensorCorrelationEventSource)}.{nameof(TryEnableSubscriptions)}", "Failed to register:");
            this.optionsMonitor = options.GetChangeListener("");
            this.callbackContainer = new CallbackContainer(loggerFactory);
            // The options change callback is driven from the listener's Reader through the new
            // CallbackContainer, which is disposed on release.
            callbackContainer.AddCallback(optionsMonitor.Reader, this.HandleOptionsChange!);
        }

        protected override async Task TryReleaseSubscriptions()
        {
            await sensorChangeEventSource.UnregisterEventHandler(HandleSensorStatus).SuppressAndLogException(logger, $"{nameof(SensorCorrelationEventSource)}.{nameof(TryReleaseSubscriptions)}", "Failed to unregister:");
            await humanPresenceEventSource.UnregisterEventHandler(HandleHumanPresence).SuppressAndLogException(logger, $"{nameof(SensorCorrelationEventSource)}.{nameof(TryReleaseSubscriptions)}", "Failed to unregister:");
            await hidEventSource.UnregisterEventHandler(HandleHidEvent).SuppressAndLogException(logger, $"{nameof(SensorCorrelationEventSource)}.{nameof(TryReleaseSubscriptions)}", "Failed to unregister:");
            // Both are set to null after disposal, so a repeated release does nothing and a later
            // enable builds new ones.
            callbackContainer?.Dispose();
            this.callbackContainer = null;
            optionsMonitor?.Dispose();
            optionsMonitor = null;
        }
    }
}
