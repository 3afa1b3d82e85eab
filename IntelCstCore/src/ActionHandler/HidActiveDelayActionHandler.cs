/*
 * Sets the HID active delay by sending an IETM primitive with the action's delay as an integer
 * payload. It relies on the base handler for logging and for rethrowing failures.
 */
using Intel.Cst.Core.Action;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Logging;
using System;

namespace Intel.Cst.Core.ActionHandler
{
    class HidActiveDelayActionHandler :
        BaseIpfActionHandler<SetHidActiveDelayAction>
    {
        /// <inheritdoc/>
        public HidActiveDelayActionHandler(
            ILogger<HidActiveDelayActionHandler> logger,
            IIpfCommandStrategyFactory ipfCommandStrategyFactory) : base(logger, ipfCommandStrategyFactory, commandConfiguration) { }

        private static readonly IpfCommandConfiguration<SetHidActiveDelayAction, object> commandConfiguration =
            new IpfCommandConfiguration<SetHidActiveDelayAction, object>(
                name: nameof(HidActiveDelayActionHandler),
                ipfCoreCommandConfiguration: new IpfCoreCommandConfiguration<SetHidActiveDelayAction, object>(
                    ipfCommandStringGetter: _ =>
                    {
                        return "execute-primitive IETM SET_HID_DELAY";
                    },
                    ipfDataPreParser: (action) =>
                    {
                        // If the delay is a floating value, Convert.ToUInt32 rounds it to the
                        // nearest integer, with halves going to even (2.5 becomes 2). Negatives or
                        // values above UInt32.MaxValue throw OverflowException.
                        return IpfData.From(Convert.ToUInt32(action.HidActiveDelay)).SetType(IpfDataType.IPF_DATA_INT);
                    },
                    ipfDataPostParser: (_) => null,
                    ipfDataParseException: (_, _) => null
                    ), ipfEfCommandConfiguration: null);
    }
}
