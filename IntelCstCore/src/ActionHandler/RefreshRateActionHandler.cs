/*
 * Requests a user-based display refresh rate by sending an IETM primitive with the action's target
 * rate as an integer payload. Errors pass through the base handler, which logs and rethrows them.
 */
using Intel.Cst.Core.Action;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Logging;
using System;

namespace Intel.Cst.Core.ActionHandler
{
    class RefreshRateActionHandler :
        BaseIpfActionHandler<SetRefreshRateAction>
    {
        /// <inheritdoc/>
        public RefreshRateActionHandler(
            ILogger<RefreshRateActionHandler> logger,
            IIpfCommandStrategyFactory ipfCommandStrategyFactory) : base(logger, ipfCommandStrategyFactory, commandConfiguration) { }

        private static readonly IpfCommandConfiguration<SetRefreshRateAction, object> commandConfiguration =
            new IpfCommandConfiguration<SetRefreshRateAction, object>(
                name: nameof(RefreshRateActionHandler),
                ipfCoreCommandConfiguration: new IpfCoreCommandConfiguration<SetRefreshRateAction, object>(
                    ipfCommandStringGetter: _ =>
                    {
                        return "execute-primitive IETM SET_USER_BASED_REFRESH_RATE";
                    },
                    ipfDataPreParser: (action) =>
                    {
                        // The rate is narrowed to an unsigned 32-bit value. A negative or
                        // out-of-range rate throws OverflowException, and a fractional one is
                        // rounded by Convert rather than truncated.
                        return IpfData.From(Convert.ToUInt32(action.TargetRate)).SetType(IpfDataType.IPF_DATA_INT);
                    },
                    ipfDataPostParser: (_) => null,
                    ipfDataParseException: (_, _) => null
                    ), ipfEfCommandConfiguration: null);
    }
}
