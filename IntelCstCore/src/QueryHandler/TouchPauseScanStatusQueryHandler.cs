/*
 * Reports whether Touch Pause Scan is supported by reading the ExtensibleFramework node
 * Platform.Features.TouchPauseScan with a GetNode request. The returned data is converted directly
 * into TouchPauseScanState. No core IPF command is configured, and a System.Version of 2.2.10000
 * is passed along with the node configuration.
 */
using Intel.Cst.Client;
using Intel.Cst.Core.Query;
using Intel.Cst.Core.Util;
using Newtonsoft.Json.Linq;

namespace Intel.Cst.Core.QueryHandler
{
    /// <summary>
    /// Touch Pause Scan State
    /// </summary>
    public struct TouchPauseScanState
    {
        /// <summary>
        /// Init-only, so the value can be set only when the struct is created, including during
        /// deserialization.
        /// </summary>
        public bool Capable { get; init; }
    }

    /// <summary>
    /// Query handler to get Touch Pause Scan Status
    /// </summary>
    internal class TouchPauseScanStatusQueryHandler : BaseIpfQueryHandler<TouchPauseScanStatusQuery, TouchPauseScanState>
    {
        /// <summary>
        /// Node path handed to the ExtensibleFramework configuration below.
        /// </summary>
        const string TOUCH_PAUSE_SCAN_PATH = "Platform.Features.TouchPauseScan";

        /// <summary>
        /// Touch Pause Scan Status constructor
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="ipfCommandStrategyFactory"></param>
        public TouchPauseScanStatusQueryHandler(ILogger<TouchPauseScanStatusQueryHandler> logger,
                                                IIpfCommandStrategyFactory ipfCommandStrategyFactory) :
            base(logger,
                 ipfCommandStrategyFactory,
                 commandConfiguration)
        {
        }

        private static readonly IpfCommandConfiguration<TouchPauseScanStatusQuery, TouchPauseScanState> commandConfiguration =
            new("TouchPauseScanStatusQuery",
                null,
                new IpfEfCommandConfiguration<TouchPauseScanStatusQuery, TouchPauseScanState>(
                    TOUCH_PAUSE_SCAN_PATH,
                    null,
                    null,
                    (action, result) =>
                    {
                        // Newtonsoft's ToObject maps the node's fields onto the struct by name. If
                        // the node has no Capable field, the property stays at its default of
                        // false.
                        return result.ToObject<TouchPauseScanState>();
                    },
                    IpfEfExecutionType.GetNode,
                    new System.Version("2.2.10000")
                )
            );
    }
}
