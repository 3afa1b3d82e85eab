/*
 * Drives two features end to end with hand-built fakes: event sources the test raises, handlers
 * that record the actions sent, a command table and a HID query that always reports 0. Each test
 * builds the actor and the feature, starts the feature and raises events. It then polls with
 * WaitFor until the expected actions appear, and finally stops the feature.
 */
using System.Collections.Concurrent;
using Intel.Cst.Core;
using Intel.Cst.Core.Action;
using Intel.Cst.Core.ActionHandler;
using Intel.Cst.Core.Conf;
using Intel.Cst.Core.EventSource;
using Intel.Cst.Core.Feature;
using Intel.Cst.Core.Feature.Components;
using Intel.Cst.Core.Query;
using Intel.Cst.Core.QueryHandler;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Intel.Cst.Ipc;
using Microsoft.Extensions.Logging.Abstractions;
using Presence = Intel.Cst.Core.SensorEvent.HumanPresenceEvent;

namespace Intel.Cst.Tests.CoreFeatures;

public class FeatureTests
{
    /// <summary>
    /// Event source whose events the test raises by hand.
    /// </summary>
    private class FakeSource<T> : IEventSource<T> where T : AbstractSensorEvent
    {
        private EventHandler<T>? handlers;
        /// <summary>
        /// Removing before adding keeps a repeated registration from subscribing the same handler
        /// twice, so each raise calls it once.
        /// </summary>
        public Task RegisterEventHandler(EventHandler<T> handler) { handlers -= handler; handlers += handler; return Task.CompletedTask; }
        public Task UnregisterEventHandler(EventHandler<T> handler) { handlers -= handler; return Task.CompletedTask; }
        public async Task Raise(T evt)
        {
            // Raise waits until some handler is registered, so an early event is not lost to a
            // null delegate. WaitFor fails the test if no handler appears in about five seconds.
            await WaitFor(() => handlers is not null);
            handlers!(this, evt);
        }
    }

    /// <summary>
    /// Records every action it is sent.
    /// </summary>
    private class Recorder<T> : ICancellableActionHandler<T> where T : ICancellableAction
    {
        /// <summary>
        /// A concurrent queue lets the test read actions while they may still be added from another
        /// thread.
        /// </summary>
        public readonly ConcurrentQueue<T> Sent = new();
        public ValueTask<bool> SendAction(T action, CancellationToken token = default) { Sent.Enqueue(action); return ValueTask.FromResult(true); }
        /// <summary>
        /// A cancellation is accepted but not recorded; the tests check only the actions that were
        /// sent.
        /// </summary>
        public ValueTask<bool> CancelAction(T action, CancellationToken token = default) => ValueTask.FromResult(true);
    }

    private class Sink<T> : IActionHandler<T> where T : IAction
    {
        public readonly ConcurrentQueue<T> Sent = new();
        public ValueTask<bool> SendAction(T action, CancellationToken token = default) { Sent.Enqueue(action); return ValueTask.FromResult(true); }
    }

    private class Commands : IExecuteCommandHandler
    {
        public readonly Dictionary<string, Func<string, object, Task<object>>> Handlers = new();
        /// <summary>
        /// An unknown command makes the dictionary lookup throw, and registering the same command
        /// twice makes Add throw.
        /// </summary>
        public Task<object> ExecuteCommand(string user, string command, object input) => Handlers[command](user, input);
        public void RegisterHandler(string command, Func<string, object, Task<object>> handler) => Handlers.Add(command, handler);
    }

    private class NoHidInput : IDataQueryHandler<LastHidInputTimeQuery, uint>
    {
        public ValueTask<uint> SendQuery(LastHidInputTimeQuery query, CancellationToken token = default) => ValueTask.FromResult(0u);
    }

    private static async Task WaitFor(Func<bool> condition)
    {
        // Polls up to 100 times with 50 ms pauses, about five seconds in all. It then asserts once
        // more, so a condition that never held fails the test.
        for (int i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(50);
        }
        Assert.True(condition());
    }

    /// <summary>
    /// Builds an event in which only the internal sensor is set, to the given level.
    /// </summary>
    private static Presence PresenceOf(Presence.PresenceLevel level) =>
        new(new Dictionary<Presence.Sensor, Presence.PresenceLevel> { [Presence.Sensor.InternalSensor] = level }, false);

    [Fact]
    public async Task NoLockOnPresenceTurnsAutoLockOffWhilePresentAndBackOnWhenAbsent()
    {
        var clock = new Clock();
        var autoLock = new Sink<SetOsAutoLockAction>();
        var presence = new FakeSource<HumanPresenceEvent>();
        var actor = new NoLockOnPresenceActor(NullLogger<NoLockOnPresenceActor>.Instance, clock, new FakeSource<DisplayRequiredEvent>(),
            autoLock, new NoHidInput(), new ClockDelayFactory(NullLoggerFactory.Instance, clock));
        var feature = new NoLockOnPresenceFeature(NullLoggerFactory.Instance,
            new ConfigProvider<NoLockOnPresenceFeature.Options>(new ConfigHolder()),
            new FakeSource<EnableDisableChangeEvent>(), presence, new FakeSource<ExternalMonitorEvent>(),
            new FakeSource<ConnectedStandbyEvent>(), new FakeSource<OsPowerSourceChangeEvent>(),
            new FakeSource<BatteryPercentageEvent>(), new FakeSource<HardwareCapabilityAvailableEvent<Intel.Cst.Core.Capabilities.Static.SensorCapabilities>>(),
            new FakeSource<OsSensingActiveEvent>(), actor);
        await feature.StartAsync(CancellationToken.None);

        await presence.Raise(PresenceOf(Presence.PresenceLevel.Present));
        // After Present, an action that disables auto-lock is expected, and the actor's own flag
        // must agree.
        await WaitFor(() => autoLock.Sent.Any(a => !a.AutoLockEnabled));
        Assert.True(actor.OsAutoLockDisabled);

        await presence.Raise(PresenceOf(Presence.PresenceLevel.NotPresent));
        // Only the latest action is checked; after NotPresent it must turn auto-lock back on.
        await WaitFor(() => autoLock.Sent.LastOrDefault()?.AutoLockEnabled == true);
        Assert.False(actor.OsAutoLockDisabled);
        await feature.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task OnlookerDetectionDimsAfterTheDelayAndASnoozeHoldsItOff()
    {
        var clock = new Clock();
        var dims = new Recorder<DimAction>();
        var restores = new Sink<RestoreBrightnessAction>();
        var events = new Sink<SendSubscribedEventAction>();
        var faces = new FakeSource<OnlookerFacesChangeEvent>();
        var sensor = new FakeSource<OnlookerSensorChangeEvent>();
        var commands = new Commands();
        var options = new ConfigProvider<OnlookerDetectionFeature.Options>(new ConfigHolder());
        // A 500 ms detection delay drives the timing checks below. The dim target of 30 is
        // expected to reach the dim action as 0.3.
        options.SaveConfig(new OnlookerDetectionFeature.Options { DetectionDelayInterval = 500, DimTarget = 30 });
        var actor = new OnlookerDetectionActor(clock, NullLoggerFactory.Instance, new ClockTimerFactory(NullLoggerFactory.Instance, clock),
            new ClockDelayFactory(NullLoggerFactory.Instance, clock), new FeatureNotificationTrackerFactory(NullLoggerFactory.Instance, events, clock),
            restores, events, dims);
        var feature = new OnlookerDetectionFeature(NullLoggerFactory.Instance, options,
            new FakeSource<EnableDisableChangeEvent>(), faces, sensor, new FakeSource<BiometricPresenceSensorChangeEvent>(),
            new FakeSource<ExternalMonitorEvent>(), new FakeSource<OsPowerSourceChangeEvent>(), new FakeSource<BatteryPercentageEvent>(),
            new FaceIdConfiguration(false), actor, commands);
        await feature.StartAsync(CancellationToken.None);
        var twoFaces = new OnlookerFacesChangeEvent([new FaceData(AttentionStatus.Attentive, false), new FaceData(AttentionStatus.Attentive, false)]);

        await sensor.Raise(new OnlookerSensorChangeEvent(OnlookerSensorStatus.Valid));
        await faces.Raise(twoFaces);
        // A second report within the delay waits for the same detection.
        await faces.Raise(twoFaces);
        // At 200 ms, well inside the 500 ms delay, no dim may have been sent yet.
        await Task.Delay(200);
        Assert.Empty(dims.Sent);
        // Exactly one dim must arrive despite the two face reports.
        await WaitFor(() => dims.Sent.Count == 1);
        // A precision of 3 compares to three decimal places, which tolerates float rounding.
        Assert.Equal(0.3f, dims.Sent.Single().TargetBrightness, 3);

        // The snooze goes through the handler that the feature registered for this command, and it
        // must restore brightness once.
        await commands.ExecuteCommand("user", "set_value ONLOOKER_SNOOZE", 10000L);
        await WaitFor(() => restores.Sent.Count == 1);
        // Faces reported during the snooze must not dim again. The 700 ms wait exceeds the 500 ms
        // delay, yet the count must stay at one.
        await faces.Raise(twoFaces);
        await Task.Delay(700);
        Assert.Single(dims.Sent);
        await feature.StopAsync(CancellationToken.None);
    }
}
