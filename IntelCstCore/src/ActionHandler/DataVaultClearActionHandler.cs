/*
 * Deletes one stored data vault variable by issuing a delete-config command whose path is built
 * from the action's root path and key. Unlike the base handler it lets no exception escape: it
 * logs and returns false on any failure. IPF error code 3000 is handled apart from other IPF
 * errors and is logged only at trace level.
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
    class DataVaultClearActionHandler : BaseIpfActionHandler<ClearExternalStoreVariableAction>
    {
        /// <inheritdoc/>
        public DataVaultClearActionHandler(
            ILogger<DataVaultClearActionHandler> logger,
            IIpfCommandStrategyFactory ipfCommandStrategyFactory) : base(logger, ipfCommandStrategyFactory, commandConfiguration) { }

        /// <summary>
        /// The configuration to use by default!
        /// </summary>
        private static readonly IpfCommandConfiguration<ClearExternalStoreVariableAction, object> commandConfiguration =
                new IpfCommandConfiguration<ClearExternalStoreVariableAction, object>(
                    name: nameof(DataVaultClearActionHandler),
                    ipfCoreCommandConfiguration: new IpfCoreCommandConfiguration<ClearExternalStoreVariableAction, object>(
                        ipfCommandStringGetter: (action) =>
                        {
                            // The path takes only Item1 of the key map entry. For example, a root
                            // path mapped to "a" and a key mapped to ("b", ...) give delete-config
                            // welnobex /a/b.
                            return $"delete-config welnobex /{WelnobexDataVault.RootPathMap[action.rootPath]}/{WelnobexDataVault.KeyMap[action.key].Item1}";
                        },
                        ipfDataPreParser: (_) => null,
                        ipfDataPostParser: (_) => null,
                        ipfDataParseException: (_, _) => null
                    ), ipfEfCommandConfiguration: null);

        public override async ValueTask<bool> SendAction(ClearExternalStoreVariableAction actionToTake, CancellationToken stoppingToken = default)
        {
            // The result stays false unless the base call completes, so every caught case,
            // including the absent-variable one, returns false.
            bool result = false;
            try
            {
                result = await base.SendAction(actionToTake, stoppingToken);
            }
            catch (IpfException e)
            {
                // The code logs code 3000 as the variable not existing, at trace level only. Any
                // other IPF code is logged as an error with the exception attached.
                if (e.Code == 3000)
                {
                    logger.LogTrace("{ClassName}.{MethodName}() Variable {Key} did not exist! Did not change anything", nameof(DataVaultClearActionHandler), nameof(SendAction), actionToTake.key);
                }
                else
                {
                    logger.LogError(e, "{ClassName}.{MethodName}() Failed to delete variable {Key}! IPF Error: {ExCode}", nameof(DataVaultClearActionHandler), nameof(SendAction), actionToTake.key, e.Code);
                }
            }
            catch (Exception e)
            {
                // Non-IPF exceptions are logged and swallowed rather than rethrown, so callers
                // learn of the failure only from the false return.
                logger.LogError(e, "{ClassName}.{MethodName}() Non-IPF error while writing {Key} to the data vault! Exception: {Exception}", nameof(DataVaultClearActionHandler), nameof(SendAction), actionToTake.key, e);
            }

            return result;
        }
    }
}
