/*
 * Polls the platform firmware through an IPF primitive to learn whether the display must stay on,
 * and raises a DisplayRequiredEvent whenever the answer changes. A background loop started by
 * ResetDisplayRequiredCheck reads the status, then sleeps for a poll interval that the human
 * presence handler switches between 3 and 20 seconds. The enable/disable, biometric sensor type
 * and human presence handlers share these fields with the loop under stateLock, and each may stop
 * and restart the loop. The loop runs only while CST is enabled and a sensor type other than
 * Invalid has been reported.
 */
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Core.EventSource.Ipf
{
    /// <summary>
    /// Provides DisplayRequiredEvents from the IPF eventing API.
    /// </summary>
    internal class DisplayRequiredEventSource : BaseEventSourceV2<DisplayRequiredEvent>
    {
        // We will poll every 3 seconds if the user is not present. Polling every 20 seconds when the user is present
        private const int POLL_INTERVAL_USER_PRESENT = 20 * 1000;
        /// <summary>
        /// This is also the starting interval, kept until a presence event or an inactive presence
        /// source switches it to the 20 s value.
        /// </summary>
        private const int POLL_INTERVAL_USER_NOT_PRESENT = 3 * 1000;

        /// <summary>
        /// Starts as true so the loop may run before any enable/disable event arrives.
        /// </summary>
        private bool cstEnabled = true;
        /// <summary>
        /// Last value read from the firmware; it starts false, so a first read of false raises no
        /// event.
        /// </summary>
        private bool displayRequired;

        // Current Biometric presence sensor type. Default to Invalid
        private BiometricPresenceSensor currentBiometricPresenceSensorType = BiometricPresenceSensor.Invalid;

        /// <summary>
        /// Starts at the enum's zero value, which HandleHumanPresenceChanged treats like Present
        /// when choosing the poll rate.
        /// </summary>
        private HumanPresenceEvent.PresenceLevel currentPresenceLevel;

        // Current poll interval of the display required task in ms
        private int displayRequiredPollInterval = POLL_INTERVAL_USER_NOT_PRESENT;

        // Token used to cancel the updateDisplayRequired task.
        private CancellationTokenSource displayRequiredStoppingTokenSource;

        // Task that polls the Display Required status
        private Task displayRequiredTask = Task.CompletedTask;

        private readonly IClock clock;
        private readonly IConnectionUtility connectionUtility;
        private readonly IEventSource<EnableDisableChangeEvent> enableDisableEventSource;
        private readonly IOptionalEventSource<BiometricPresenceSensorChangeEvent> biometricSensorChangeEventSource;
        private readonly IOptionalEventSource<HumanPresenceEvent> humanPresenceEventSource;

        public DisplayRequiredEventSource(
            ILoggerFactory loggerFactory,
            IClock clock,
            IConnectionUtility connectionUtility,
            IEventSource<EnableDisableChangeEvent> enableDisableEventSource,
            IOptionalEventSource<BiometricPresenceSensorChangeEvent> biometricSensorChangeEventSource,
            IOptionalEventSource<HumanPresenceEvent> humanPresenceEventSource)
            : base(loggerFactory)
        {
            this.clock = clock;
            this.connectionUtility = connectionUtility;
            this.enableDisableEventSource = enableDisableEventSource;
            this.humanPresenceEventSource = humanPresenceEventSource;
            this.biometricSensorChangeEventSource = biometricSensorChangeEventSource;
            // The source is created already cancelled so StopDisplayRequiredTask and
            // ResetDisplayRequiredCheck can cancel and dispose it before any loop has run;
            // displayRequiredTask starts as a completed task for the same reason.
            displayRequiredStoppingTokenSource = new CancellationTokenSource();
            displayRequiredStoppingTokenSource.Cancel();
        }

        //reset the display required task
        private async Task ResetDisplayRequiredCheck()
        {
            // Stopping first means a restart never leaves two loops polling; if CST is disabled or
            // the sensor type is Invalid, the loop simply stays stopped.
            await StopDisplayRequiredTask();
            if (cstEnabled && currentBiometricPresenceSensorType != BiometricPresenceSensor.Invalid)
            {   //sensors are reported, but not initializing them or starting the check if there is no presence sensor
                displayRequiredStoppingTokenSource.Cancel();
                displayRequiredStoppingTokenSource.Dispose();
                // A fresh source is needed because a cancelled one cannot be reused; the old one
                // was cancelled by StopDisplayRequiredTask and its loop has ended.
                displayRequiredStoppingTokenSource = new CancellationTokenSource();
                // The loop reads first and waits afterwards, so each restart also forces an
                // immediate read using the current poll interval.
                displayRequiredTask = Task.Run(() => DisplayRequiredTask(displayRequiredStoppingTokenSource.Token), displayRequiredStoppingTokenSource.Token);
            }
        }

        /// <summary>
        /// Returns the current status of Display Required
        /// </summary>
        /// <returns></returns>
        protected override DisplayRequiredEvent CurrentStatus()
        {
            return new DisplayRequiredEvent(displayRequired);
        }

        /// <summary>
        /// Configures the event handlers.
        /// </summary>
        protected override async Task TryEnableSubscriptions()
        {
            // Polling of Display Required will begin at the same time as a USER_PRESENT or USER_NOT_PRESENT sensor is producing events
            await ResetDisplayRequiredCheck();

            // Register to recieve human_presence and biometric_sensor_type changes;
            await humanPresenceEventSource.RegisterOptionalEventHandler(HandleHumanPresenceChanged)
                .SuppressAndLogException(this.logger, $"{nameof(DisplayRequiredEventSource)}.{nameof(TryEnableSubscriptions)}", "Failed to register:");
            await biometricSensorChangeEventSource.RegisterOptionalEventHandler(HandleBiometricSensorChanged)
                .SuppressAndLogException(this.logger, $"{nameof(DisplayRequiredEventSource)}.{nameof(TryEnableSubscriptions)}", "Failed to register:");

            // The handler acts only when the reported value differs from cstEnabled, so duplicate
            // enable or disable events do nothing.
            await enableDisableEventSource.RegisterEventHandler(HandleEnableDisable)
                .SuppressAndLogException(this.logger, $"{nameof(DisplayRequiredEventSource)}.{nameof(TryEnableSubscriptions)}", "Failed to register:");
        }

        /// <summary>
        /// Cleans up the event handlers.
        /// </summary>
        protected override async Task TryReleaseSubscriptions()
        {
            // Handlers are unregistered before the loop is stopped, because each of them can call
            // ResetDisplayRequiredCheck and could otherwise start the loop again after it was
            // stopped.
            await humanPresenceEventSource.UnregisterOptionalEventHandler(HandleHumanPresenceChanged)
                .SuppressAndLogException(this.logger, $"{nameof(DisplayRequiredEventSource)}.{nameof(TryReleaseSubscriptions)}", "Failed to unregister:");
            await biometricSensorChangeEventSource.UnregisterOptionalEventHandler(HandleBiometricSensorChanged)
                .SuppressAndLogException(this.logger, $"{nameof(DisplayRequiredEventSource)}.{nameof(TryReleaseSubscriptions)}", "Failed to unregister:");

            await enableDisableEventSource.UnregisterEventHandler(HandleEnableDisable)
                .SuppressAndLogException(this.logger, $"{nameof(DisplayRequiredEventSource)}.{nameof(TryReleaseSubscriptions)}", "Failed to unregister:");

            await StopDisplayRequiredTask();
        }

        //stop the display required check
        private async Task StopDisplayRequiredTask()
        {
            // Handlers call this while holding stateLock, and the loop's stateLock wait takes the
            // same token, so cancelling before awaiting ends that wait instead of leaving both
            // sides waiting on each other.
            displayRequiredStoppingTokenSource.Cancel();
            logger.LogTrace($"{nameof(DisplayRequiredEventSource)}.{nameof(StopDisplayRequiredTask)}() Stopping the display required loop.");
            try
            {
                // A cancelled loop surfaces as OperationCanceledException; it and any other
                // exception are logged at trace level and not rethrown, so callers can go on to
                // restart the loop.
                await displayRequiredTask;
            }
            catch (OperationCanceledException)
            {
                logger.LogTrace($"{nameof(DisplayRequiredEventSource)}.{nameof(StopDisplayRequiredTask)}() Display required task successfully cancelled");
            }
            catch (Exception e)
            {
                logger.LogTrace($"{nameof(DisplayRequiredEventSource)}.{nameof(StopDisplayRequiredTask)}() Exception while waiting for the display required task: {e}");
            }
        }

        //display required check thread
        private async Task DisplayRequiredTask(CancellationToken stoppingToken)
        {
            logger.LogTrace($"{nameof(DisplayRequiredEventSource)}.{nameof(DisplayRequiredTask)}() Starting the display required loop. Will poll every {displayRequiredPollInterval} ms.");

            // Each pass reads under stateLock, then checks the presence source and sleeps;
            // cancellation is seen at the top of a pass and through the token given to the lock
            // wait and the delay.
            while (!stoppingToken.IsCancellationRequested)
            {
                await stateLock.WaitAsync(stoppingToken);
                try
                {
                    // Checked again under the lock because a handler may have changed cstEnabled
                    // after this loop started.
                    if (cstEnabled)
                    {
                        await UpdateStatus();
                    }
                    else
                    {
                        logger.LogTrace($"{nameof(DisplayRequiredEventSource)}.{nameof(DisplayRequiredTask)}() CST currently not enabled, so display required primitive call was skipped.");
                    }
                }
                catch (IpfException e)
                {
                    logger.LogError($"{nameof(DisplayRequiredEventSource)}.{nameof(DisplayRequiredTask)}() Error updating display required status - assuming display not required! IPF error {e.ReturnCode}!");
                    // Both failure kinds fall back to not required, and the loop keeps polling on
                    // the next pass.
                    HandleGetFailure();
                }
                catch (Exception e)
                {
                    logger.LogError($"{nameof(DisplayRequiredEventSource)}.{nameof(DisplayRequiredTask)}() Error updating display required status - assuming display not required! Exception: {e}");
                    HandleGetFailure();
                }
                finally
                {
                    stateLock.Release();
                }

                var hpSupported = await humanPresenceEventSource.IsEventActive();
                // With no active presence source no presence event will set the rate, so the loop
                // falls back to the slow interval itself; a loop started at 3000 ms uses 20000 ms
                // for the delay right after its first read.
                if (!hpSupported && displayRequiredPollInterval != POLL_INTERVAL_USER_PRESENT)
                {
                    displayRequiredPollInterval = POLL_INTERVAL_USER_PRESENT;
                    logger.LogTrace($"{nameof(DisplayRequiredEventSource)}.{nameof(DisplayRequiredTask)}() No active sensor data - changing the Display Required poll to {displayRequiredPollInterval}.");
                }
                await clock.Delay(displayRequiredPollInterval, stoppingToken);
            }
        }

        private async ValueTask<bool> GetDisplayRequiredStatus()
        {
            // GET_ES_DISPLAY_REQUIRED takes a UINT32 as input, not any actual value is parsed in the current implementation.
            // We are providing a non-zero value just to be safe.
            var inBuf = IpfData.From(uint.MaxValue).SetType(IpfDataType.ipf_uint32);
            // The status counts as required only when the call returns SUCCESS and the value is
            // exactly 1; any other code or value, such as 0 or 2, gives false without throwing
            // here.
            var (result, ret) = await connectionUtility.ExecuteCommand("execute-primitive IETM GET_ES_DISPLAY_REQUIRED", null, inBuf);
            return (ret == ReturnCode.SUCCESS) && ((uint)result.ToBaseType() == 1);
        }

        private async Task UpdateStatus()
        {
            bool displayRequiredTmp;
            (displayRequiredTmp) = await GetDisplayRequiredStatus();
            // Events are raised only on a change, so repeated reads of the same value produce
            // none.
            if (displayRequired != displayRequiredTmp)
            {
                displayRequired = displayRequiredTmp;
                logger.LogTrace($"{nameof(DisplayRequiredEventSource)}.{nameof(UpdateStatus)}() detected a change. Sending {displayRequired}.");
                OnStateUpdated(new DisplayRequiredEvent(displayRequired, clock));
            }
        }

        // On a failure to read from the firmware, fallback on displayRequired as false
        private void HandleGetFailure()
        {
            // Runs with stateLock held by the loop; an event is raised only when the status was
            // true, so a run of failures raises at most one event.
            if (displayRequired)
            {
                displayRequired = false;
                OnStateUpdated(new DisplayRequiredEvent(displayRequired, clock));
            }
        }

        //If CST goes from enabled to disabled, stop the display required task. if CST goes from disabled to enabled, start the polling thread.
        private async void HandleEnableDisable(object sender, EnableDisableChangeEvent enableDisableChangeEvent)
        {
            if (enableDisableChangeEvent == null)
            {
                return;
            }
            await stateLock.WaitAsync();
            try
            {
                // A real change restarts the loop, which ResetDisplayRequiredCheck leaves stopped
                // when CST is now disabled.
                if (enableDisableChangeEvent.CstEnabled != cstEnabled)
                {
                    cstEnabled = enableDisableChangeEvent.CstEnabled;
                    await ResetDisplayRequiredCheck();
                }
            }
            finally
            {
                stateLock.Release();
            }
        }

        //on human presence change events, update the poll rate and the current presence level
        private async void HandleHumanPresenceChanged(object sender, HumanPresenceEvent humanPresenceChangeEvent)
        {
            if (humanPresenceChangeEvent == null)
            {
                return;
            }

            await stateLock.WaitAsync();
            try
            {
                // Only a change of combined presence level recomputes the rate, so duplicate
                // presence events trigger no restart.
                if (humanPresenceChangeEvent.CombinedPresence != currentPresenceLevel)
                {
                    currentPresenceLevel = humanPresenceChangeEvent.CombinedPresence;
                    var currentPollRate = POLL_INTERVAL_USER_NOT_PRESENT;
                    var hpSupported = await humanPresenceEventSource.IsEventActive();
                    // Rate is 20 s when the presence source is inactive, the user is Present, or
                    // the level is the zero value, and 3 s otherwise. Going from Present to
                    // another level while the source is active changes 20000 to 3000, and the
                    // restart applies it now rather than after the pending 20 s delay.
                    if (!hpSupported || currentPresenceLevel == HumanPresenceEvent.PresenceLevel.Present || currentPresenceLevel == 0)
                    {
                        currentPollRate = POLL_INTERVAL_USER_PRESENT;
                    }
                    if (currentPollRate != displayRequiredPollInterval)
                    {
                        displayRequiredPollInterval = currentPollRate;
                        logger.LogTrace($"{nameof(DisplayRequiredEventSource)}.{nameof(HandleHumanPresenceChanged)}() Changing the Display Required poll to {displayRequiredPollInterval}.");
                        await ResetDisplayRequiredCheck();
                    }
                }
            }
            finally
            {
                stateLock.Release();
            }
        }

        //on biometric sensorChange events, see if the biometric sensor type has changed, then reset display required
        private async void HandleBiometricSensorChanged(object sender, BiometricPresenceSensorChangeEvent biometricPresenceSensorChangeEvent)
        {
            if (biometricPresenceSensorChangeEvent == null)
            {
                return;
            }

            await stateLock.WaitAsync();
            try
            {
                // A change to Invalid stops the loop until another type is reported; a change
                // between two valid types restarts it with an immediate read.
                if (currentBiometricPresenceSensorType != biometricPresenceSensorChangeEvent.sensor)
                {
                    currentBiometricPresenceSensorType = biometricPresenceSensorChangeEvent.sensor;
                    logger.LogTrace($"{nameof(DisplayRequiredEventSource)}.{nameof(HandleBiometricSensorChanged)}() Biometric presence sensor type changed to: {biometricPresenceSensorChangeEvent.sensor}.");
                    await ResetDisplayRequiredCheck();
                }
            }
            finally
            {
                stateLock.Release();
            }
        }
    }
}
