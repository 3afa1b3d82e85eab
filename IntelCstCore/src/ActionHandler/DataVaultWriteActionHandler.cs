/*
 * Writes one data vault variable by sending a set-config command. The path comes from the action's
 * root path and key, the payload is the action's value, and a flag chooses whether the value
 * persists. It wraps the base send so that no exception escapes: invalid casts, IPF errors and any
 * other failures are logged as errors and become a false return.
 */
using Intel.Cst.Core.Action;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Core.ActionHandler
{
    class DataVaultWriteActionHandler : BaseIpfActionHandler<WriteExternalStoreVariableAction>
    {
        /// <inheritdoc/>
        public DataVaultWriteActionHandler(
            ILogger<DataVaultWriteActionHandler> logger,
            IIpfCommandStrategyFactory ipfCommandStrategyFactory) : base(logger, ipfCommandStrategyFactory, commandConfiguration) { }

        private static IpfCommandConfiguration<WriteExternalStoreVariableAction, object> commandConfiguration =
            new IpfCommandConfiguration<WriteExternalStoreVariableAction, object>(
                name: nameof(DataVaultWriteActionHandler),
                ipfCoreCommandConfiguration: new IpfCoreCommandConfiguration<WriteExternalStoreVariableAction, object>(
                    ipfCommandStringGetter: (action) =>
                    {
                        /* 
                         * Get the path from the path map.
                         * Get the key from the key map (extracting only the key here as we don't care about the name)
                         */
                        return $"set-config welnobex /{WelnobexDataVault.RootPathMap[action.RootPath]}/{WelnobexDataVault.KeyMap[action.Key].Item1} {(action.Persistent ? "--persist" : "--nopersist")}";
                    },
                    ipfDataPreParser: (action) =>
                    {
                        // No SetType call follows, unlike the primitive handlers, so the payload
                        // keeps whatever type IpfData.From gives the value.
                        return IpfData.From(action.Value);
                    },
                    ipfDataPostParser: (_) => null,
                    ipfDataParseException: (_, _) => null
                    ), ipfEfCommandConfiguration: null
            );

        public override async ValueTask<bool> SendAction(WriteExternalStoreVariableAction actionToTake, CancellationToken stoppingToken = default)
        {
            // The result stays false unless the base call completes, so each catch below leads to
            // a false return.
            bool result = false;
            try
            {
                result = await base.SendAction(actionToTake, stoppingToken);
            }
            catch (InvalidCastException)
            {
                // A cast failure is reported as a data type mismatch for the key. This catch must
                // stay above the general Exception catch, or the compiler rejects the order.
                logger.LogError("{ClassName}.{MethodName}() Invalid data type for key {Key}!", nameof(DataVaultWriteActionHandler), nameof(SendAction), actionToTake.Key);
            }
            catch (IpfException e)
            {
                // IPF failures are logged with the attempted value and the IPF code, but the
                // exception object is not passed, so its stack trace is not recorded.
                logger.LogError("{ClassName}.{MethodName}() Failed to set {Key} to {Value}! IPF Error: {ExCode}", nameof(DataVaultWriteActionHandler), nameof(SendAction), actionToTake.Key, actionToTake.Value, e.Code);
            }
            catch (Exception e)
            {
                // Every other exception is logged with its details and swallowed.
                logger.LogError(e, "{ClassName}.{MethodName}() Non-IPF error while writing {Key} to the data vault! Exception: {Exception}", nameof(DataVaultWriteActionHandler), nameof(SendAction), actionToTake.Key, e);
            }

            return result;
        }
    }
}
