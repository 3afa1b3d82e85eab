/*
 * Tracks whether face ID is supported and enrolled, using biometric sensor change events, and
 * publishes a FaceIdCapabilityChangedEvent whenever either flag changes. Releasing subscriptions
 * resets both flags to false and publishes that reset.
 */
using Microsoft.Extensions.Logging;
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;

namespace Intel.Cst.Core.EventSource.Composite;

public struct FaceIdCapability
{
    public bool FaceIdEnrolled { get; set; }
    public bool FaceIdSupported { get; set; }
}

class FaceIdCapabilityChangedEventSource : BaseEventSourceV2<FaceIdCapabilityChangedEvent>
{
    private readonly IEventSource<BiometricPresenceSensorChangeEvent> sensorChangeEventSource;

    /// <summary>
    /// Mutable struct field updated in place; both flags start false.
    /// </summary>
    private FaceIdCapability faceIdCapability;

    public FaceIdCapabilityChangedEventSource(ILoggerFactory loggerFactory, IEventSource<BiometricPresenceSensorChangeEvent> sensorChangeEventSource) : base(loggerFactory)
    {
        this.sensorChangeEventSource = sensorChangeEventSource;
    }

    protected override FaceIdCapabilityChangedEvent? CurrentStatus()
    {
        return new FaceIdCapabilityChangedEvent(faceIdCapability);
    }

    protected override Task TryEnableSubscriptions()
    {
        return sensorChangeEventSource.RegisterEventHandler(HandleEvent);
    }

    protected override async Task TryReleaseSubscriptions()
    {
        await sensorChangeEventSource.UnregisterEventHandler(HandleEvent);

        // Runs after unregistering, so the published reset reflects that no sensor data is being
        // received.
        InvalidateState();
    }

    private void InvalidateState()
    {
        faceIdCapability.FaceIdSupported = false;
        faceIdCapability.FaceIdEnrolled = false;

        // Publishes even if both flags were already false.
        OnStateUpdated(CurrentStatus());
    }

    private async void HandleEvent(object? sender, BiometricPresenceSensorChangeEvent newData)
    {
        await stateLock.WaitAsync();
        try
        {
            // Example: stored (supported true, enrolled false), event (true, true); the enrolled
            // flag differs, so both fields are overwritten and one event is published.
            if (faceIdCapability.FaceIdSupported != newData.FaceIdCapable ||
                faceIdCapability.FaceIdEnrolled != newData.FaceIdEnrolled)
            {
                faceIdCapability.FaceIdSupported = newData.FaceIdCapable;
                faceIdCapability.FaceIdEnrolled = newData.FaceIdEnrolled;

                OnStateUpdated(CurrentStatus());
            }
        }
        finally
        {
            stateLock.Release();
        }

    }
}
