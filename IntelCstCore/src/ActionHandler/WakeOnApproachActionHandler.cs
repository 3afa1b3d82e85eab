/*
 * Turns wake on approach on or off by sending an IETM primitive whose integer payload is 1 or 0,
 * chosen from the action's flag. The base handler logs and rethrows any failure.
 */
using Intel.Cst.Core.Action;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Logging;
using System;

namespace Intel.Cst.Core.ActionHandler
{
    class WakeOnApproachActionHandler :
        BaseIpfActionHandler<WakeOnApproachAction>
    {
        /// <inheritdoc/>
        public WakeOnApproachActionHandler(
            ILogger<WakeOnApproachActionHandler> logger,
            IIpfCommandStrategyFactory ipfCommandStrategyFactory) : base(logger, ipfCommandStrategyFactory, commandConfiguration) { }

        private const UInt32 ENABLE_WAKE_ON_APPROACH = 1;
        private const UInt32 DISABLE_WAKE_ON_APPROACH = 0;
        private static readonly IpfCommandConfiguration<WakeOnApproachAction, object> commandConfiguration =
            new IpfCommandConfiguration<WakeOnApproachAction, object>(
                name: nameof(WakeOnApproachActionHandler),
                ipfCoreCommandConfiguration: new IpfCoreCommandConfiguration<WakeOnApproachAction, object>(
                    ipfCommandStringGetter: _ =>
                    {
                        return "execute-primitive IETM SET_WAKE_ON_APPROACH_STATE";
                    },
                    ipfDataPreParser: (action) =>
                    {
                        // The ternary already yields a UInt32 constant, so Convert.ToUInt32 leaves
                        // it unchanged. For example, WakeOnApproachEnabled false sends
                        // DISABLE_WAKE_ON_APPROACH, which is 0, typed as an IPF integer.
                        return IpfData.From(Convert.ToUInt32(action.WakeOnApproachEnabled ? ENABLE_WAKE_ON_APPROACH : DISABLE_WAKE_ON_APPROACH)).SetType(IpfDataType.IPF_DATA_INT);
                    },
                    ipfDataPostParser: (_) => null,
                    ipfDataParseException: (_, _) => null
                    ), ipfEfCommandConfiguration: null);
    }
}
