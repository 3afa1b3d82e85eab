/*
 * Locks the workstation by sending a fixed IETM primitive with the constant 1 as its integer
 * payload. The action's fields are never read, and errors surface through the base handler's
 * logging and rethrow.
 */
using Intel.Cst.Core.Action;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Logging;
using System;

namespace Intel.Cst.Core.ActionHandler
{
    class WorkstationLockActionHandler :
        BaseIpfActionHandler<WorkstationLockAction>
    {
        /// <inheritdoc/>
        public WorkstationLockActionHandler(
            ILogger<WorkstationLockActionHandler> logger,
            IIpfCommandStrategyFactory ipfCommandStrategyFactory) : base(logger, ipfCommandStrategyFactory, commandConfiguration) { }

        private const UInt32 WORKSTATION_LOCK = 1;
        private static readonly IpfCommandConfiguration<WorkstationLockAction, object> commandConfiguration =
            new IpfCommandConfiguration<WorkstationLockAction, object>(
                name: nameof(WorkstationLockActionHandler),
                ipfCoreCommandConfiguration: new IpfCoreCommandConfiguration<WorkstationLockAction, object>(
                    ipfCommandStringGetter: _ =>
                    {
                        return "execute-primitive IETM SET_WORKSTATION_LOCK";
                    },
                    ipfDataPreParser: (_) =>
                    {
                        // The action is ignored, so every call requests a lock; this handler has
                        // no unlock value.
                        return IpfData.From(WORKSTATION_LOCK).SetType(IpfDataType.IPF_DATA_INT);
                    },
                    ipfDataPostParser: (_) => null,
                    ipfDataParseException: (_, _) => null
                    ), ipfEfCommandConfiguration: null);
    }
}
