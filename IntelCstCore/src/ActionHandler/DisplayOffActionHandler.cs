/*
 * Turns the display off by sending a fixed IETM screen-state primitive whose integer payload is
 * always the DISPLAY_OFF constant, whatever the action contains. The base handler logs the call,
 * runs the command and rethrows failures.
 */
using Intel.Cst.Core.Action;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Logging;
using System;

namespace Intel.Cst.Core.ActionHandler
{
    class DisplayOffActionHandler : BaseIpfActionHandler<DisplayOffAction>
    {
        /// <inheritdoc/>
        public DisplayOffActionHandler(
            ILogger<DisplayOffActionHandler> logger,
            IIpfCommandStrategyFactory ipfCommandStrategyFactory) : base(logger, ipfCommandStrategyFactory, commandConfiguration) { }

        /// <summary>
        /// This is the screen-state value sent for off. The action carries no value, so this is the
        /// only state this handler can request.
        /// </summary>
        private const UInt32 DISPLAY_OFF = 0;
        private static readonly IpfCommandConfiguration<DisplayOffAction, object> commandConfiguration =
            new IpfCommandConfiguration<DisplayOffAction, object>(
                name: nameof(DisplayOffActionHandler),
                ipfCoreCommandConfiguration: new IpfCoreCommandConfiguration<DisplayOffAction, object>(
                    ipfCommandStringGetter: _ =>
                    {
                        return "execute-primitive IETM SET_SCREEN_STATE";
                    },
                    ipfDataPreParser: (_) =>
                    {
                        // The action argument is ignored, and the unsigned constant is sent as an
                        // IPF integer.
                        return IpfData.From(DISPLAY_OFF).SetType(IpfDataType.IPF_DATA_INT);
                    },
                    ipfDataPostParser: (_) => null,
                    ipfDataParseException: (_, _) => null
                    ), ipfEfCommandConfiguration: null);
    }
}
