/*
 * Enables or disables the OS screen auto lock through an IETM primitive, mapping the action's flag
 * to 1 or 0. The handler also implements IHostedService: starting does nothing, and stopping sends
 * a fresh action straight through the shared strategy, bypassing SendAction. This is meant to
 * leave auto lock re-enabled when the host shuts down, even if an earlier action disabled it.
 */
using Intel.Cst.Core.Action;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Core.ActionHandler
{
    class OsAutoLockActionHandler : BaseIpfActionHandler<SetOsAutoLockAction>, IHostedService
    {
        /// <inheritdoc/>
        public OsAutoLockActionHandler(
            ILogger<OsAutoLockActionHandler> logger,
            IIpfCommandStrategyFactory ipfCommandStrategyFactory) : base(logger, ipfCommandStrategyFactory, commandConfiguration) { }

        private const UInt32 ENABLE_SCREEN_AUTO_LOCK = 1;
        private const UInt32 DISABLE_SCREEN_AUTO_LOCK = 0;

        /// <summary>
        /// No startup needed
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>A completed task</returns>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Returns an already completed task, so host startup never waits on this handler.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Called on service exit
        /// </summary>
        /// <param name="cancellationToken">The cancellation token for the function</param>
        /// <returns></returns>
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // The assumption is that if we are terminating the system is back in S0 so we should reenable auto lock if it was disabled
            try
            {
                // Calling the strategy directly skips the base SendAction's null check, its trace
                // logs and its rethrow.
                await this.ipfCommandStrategy.ExecuteCommand(new SetOsAutoLockAction(typeof(OsAutoLockActionHandler), true, null));
                logger.LogTrace("{ClassName}.{MethodName}() stopped", nameof(OsAutoLockActionHandler), nameof(StopAsync));
            }
            catch (System.Exception e)
            {
                // Failures are logged at trace level and swallowed, so a failed re-enable never
                // throws out of host shutdown.
                logger.LogTrace(e, "{ClassName}.{MethodName}() Error re-enabling OS auto lock on shutdown: {Exception}", nameof(OsAutoLockActionHandler), nameof(StopAsync), e);
            }
        }

        private static readonly IpfCommandConfiguration<SetOsAutoLockAction, object> commandConfiguration =
            new IpfCommandConfiguration<SetOsAutoLockAction, object>(
                name: nameof(OsAutoLockActionHandler),
                ipfCoreCommandConfiguration: new IpfCoreCommandConfiguration<SetOsAutoLockAction, object>(
                    ipfCommandStringGetter: _ =>
                    {
                        return "execute-primitive IETM SET_SCREEN_AUTO_LOCK_STATE";
                    },
                    ipfDataPreParser: (action) =>
                    {
                        // AutoLockEnabled true sends 1 (ENABLE_SCREEN_AUTO_LOCK) and false sends
                        // 0, both typed as an IPF integer.
                        return IpfData.From(action.AutoLockEnabled ? ENABLE_SCREEN_AUTO_LOCK : DISABLE_SCREEN_AUTO_LOCK).SetType(IpfDataType.IPF_DATA_INT);
                    },
                    ipfDataPostParser: (_) => null,
                    ipfDataParseException: (_, _) => null
                    ), ipfEfCommandConfiguration: null);
    }
}
