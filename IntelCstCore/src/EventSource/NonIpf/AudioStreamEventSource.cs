using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.EventSource.NonIpf;

/// <summary>
/// Event source for audio stream events; its current status always reports no open audio stream
/// </summary>
internal class AudioStreamEventSource : NullEventSource<AudioStreamEvent>
{
    public AudioStreamEventSource(ILoggerFactory loggerFactory) : base(loggerFactory)
    {
    }

    /// <summary>
    /// The status is fixed: every query builds a new event with false, and no sensor is consulted.
    /// </summary>
    protected override Func<CancellationToken, Task<AudioStreamEvent>> CurrentStatusLambda => 
        _ => Task.FromResult(new AudioStreamEvent(false));
}
