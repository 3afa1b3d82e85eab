using System;
using System.Threading;
using System.Threading.Tasks;
using Intel.Cst.Core.Bus;
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.EventSource.NonIpf;

/**
 * Monitors for when we are in an "IPF won't connect to the IPF Helper service up, but the user needs to do work" state
 * In particular, this is when we are attached to external display devices
 */
class IpfHelperFailureEventSource : BaseEventSource<IpfHelperFailureEvent>
{
    private readonly IConnectionUtility connectionUtility;

    public IpfHelperFailureEventSource(ILoggerFactory loggerFactory, IConnectionUtility connectionUtility) : base(loggerFactory)
    {
        this.connectionUtility = connectionUtility;
    }

    /// <summary>
    /// State is only computed when queried. No callbacks are registered, so this source never
    /// pushes events on its own.
    /// </summary>
    protected override Func<CancellationToken, Task<IpfHelperFailureEvent>> CurrentStatusLambda => GetCurrentStatus;

    protected override Task RegisterCallbacks(CallbackContainer newCallbackContainer) => Task.CompletedTask;
    protected override void ReleaseCallbacks() { }

    
    private async Task<IpfHelperFailureEvent> GetCurrentStatus(CancellationToken stoppingToken = default)
    {
        return new IpfHelperFailureEvent(await IsInFailureState());
    }

    private async Task<bool> IsInFailureState()
    {
        var queryData = IpfData.From(uint.MaxValue).SetType(IpfDataType.IpfBaseTypeStringAnsi);
        try
        {
            var result = await connectionUtility.ExecuteCommand("execute-primitive IETM GET_IS_EXTERNAL_MONITOR_CONNECTED", null,
                queryData, 5u);
            // Any return code other than the default counts as the failure state.
            return result.Item2 != default(ReturnCode);
        }
        catch (Exception)
        {
            // An exception counts as the failure state instead of propagating, so a status query
            // always yields an event.
            return true;
        }
    }
}
