/*
 * Turns a reported non-recoverable error into a NonRecoverableErrorEvent. Each
 * ReportNonRecoverableError call logs the source type at critical level and sends one event
 * through the base class. There is no current status and no callback registration, so events come
 * only from report calls.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.EventSource.NonIpf;

class NonRecoverableErrorEventSource : BaseEventSource<NonRecoverableErrorEvent>, INonRecoverableErrorEventTrigger
{
    public NonRecoverableErrorEventSource(ILoggerFactory loggerFactory) : base(loggerFactory)
    {
    }
        
    protected override Func<CancellationToken, Task<NonRecoverableErrorEvent>>? CurrentStatusLambda { get { return null; } }
    protected override Task RegisterCallbacks(Bus.CallbackContainer newCallbackContainer) => Task.CompletedTask;
    protected override void ReleaseCallbacks() { }

    public void ReportNonRecoverableError(Type source)
    {
        logger.LogCritical($"{nameof(NonRecoverableErrorEventSource)}.{nameof(ReportNonRecoverableError)}() Class {source} reported non-recoverable error!");
        SendEvent(new NonRecoverableErrorEvent());
    }
}
