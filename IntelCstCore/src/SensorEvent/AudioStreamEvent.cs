namespace Intel.Cst.Core.SensorEvent;

/// <summary>
/// This event is raised when an audio stream starts or stops.
/// </summary>
public class AudioStreamEvent : AbstractSensorEvent
{
    public readonly bool audioStreamActive;

    public AudioStreamEvent(bool audioStreamActive, IClock clock = null) : base(clock)
    {
        this.audioStreamActive = audioStreamActive;
    }
}
