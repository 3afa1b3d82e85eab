/*
 * Pauses or resumes touch scanning through an IPF extension command rather than a core primitive.
 * It sends a JSON object holding the enabled flag to the extension path and reads the JSON result
 * back. A result whose success field is missing or false becomes an IOException carrying the
 * reported error text, or a fixed message when none is given.
 */
using Intel.Cst.Core.Action;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Intel.Cst.Core.ActionHandler
{
    class TouchPauseScanActionHandler :
        BaseIpfActionHandler<TouchPauseScanAction>
    {
        /// <inheritdoc/>
        public TouchPauseScanActionHandler(
            ILogger<TouchPauseScanActionHandler> logger,
            IIpfCommandStrategyFactory ipfCommandStrategyFactory) : base(logger, ipfCommandStrategyFactory, commandConfiguration) { }

        private const string TOUCH_PAUSE_SCAN_PATH = "Platform.Features.TouchPauseScan";
        private const string SET_COMMAND = "PauseTouchScan";
        /// <summary>
        /// These are SelectToken paths into the result, namely PauseTouchScan.Success and
        /// PauseTouchScan.Error.
        /// </summary>
        private const string SET_RESULT = $"{SET_COMMAND}.Success";
        private const string SET_ERROR = $"{SET_COMMAND}.Error";

        private static bool HandleTouchPauseScanResult(JToken result)
        {
            // A missing success token yields false through the null-coalescing fallback, so an
            // absent field counts as failure.
            bool isSuccess = result.SelectToken(SET_RESULT)?.Value<bool>() ?? false;

            if (isSuccess is not true)
            {
                // The reported error text is used when present, otherwise a fixed fallback
                // message.
                string? err = result.SelectToken(SET_ERROR)?.Value<string>() ?? "Touch pause scan action failed!";
                throw new IOException(err);
            }

            return true;
        }

        /// <summary>
        /// Only the extension configuration is set; the core one is null. The name here is the
        /// action type's name, not the handler's as in the other handlers.
        /// </summary>
        private static readonly IpfCommandConfiguration<TouchPauseScanAction, object> commandConfiguration =
            new IpfCommandConfiguration<TouchPauseScanAction, object>(
                name: nameof(TouchPauseScanAction),
                ipfCoreCommandConfiguration: null,
                ipfEfCommandConfiguration: new IpfEfCommandConfiguration<TouchPauseScanAction, object>(
                    extensionPath: $"{TOUCH_PAUSE_SCAN_PATH}",
                    command: SET_COMMAND,
                    jsonPayloadGetter: (action) =>
                    {
                        // For example, TouchPauseScanEnabled true produces the payload
                        // {"PauseTouchScan": true}.
                        return new JObject
                        {
                            [$"{SET_COMMAND}"] = action.TouchPauseScanEnabled
                        };
                    },
                    ipfExecutionResultGetter: (_, result) =>
                    {
                        // Returns true only when the success field is true; otherwise the helper
                        // throws, so this getter never returns false.
                        return HandleTouchPauseScanResult(result);
                    },
                    executionType: IpfEfExecutionType.ExecuteCommand,
                    version: new Version("2.2.10000"))
                );
    }
}
