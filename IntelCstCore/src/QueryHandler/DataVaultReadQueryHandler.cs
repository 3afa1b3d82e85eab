/*
 * Reads one data vault value through an IPF get-config command. The command path is built from
 * RootPathMap for the namespace and from Item1 of the KeyMap entry for the key. Item3 of the same
 * entry serves as the output template. The decoded value must have exactly the CLR type in Item2.
 * No ExtensibleFramework configuration is supplied.
 */
using Intel.Cst.Client;
using Intel.Cst.Core.Query;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;
using static Intel.Cst.Core.Util.WelnobexDataVault;

namespace Intel.Cst.Core.QueryHandler
{
    /// <summary>
    /// Query handler to read Data Vault
    /// </summary>
    internal class DataVaultReadQueryHandler : BaseIpfQueryHandler<ExternalStoreQuery, object>
    {
        public DataVaultReadQueryHandler(ILogger<DataVaultReadQueryHandler> logger,
                                         IIpfCommandStrategyFactory ipfCommandStrategyFactory) :
            base(logger,
                 ipfCommandStrategyFactory,
                 commandConfiguration)
        {
        }

        private static readonly IpfCommandConfiguration<ExternalStoreQuery, object> commandConfiguration =
            new ("DataVaultReadQueryHandler",
                new IpfCoreCommandConfiguration<ExternalStoreQuery, object>(
                    action => $"get-config welnobex /{RootPathMap[action.rootPath]}/{KeyMap[action.key].Item1}",
                    action => null,
                    action => IpfData.From(KeyMap[action.key].Item3),
                    (action, data) =>
                    {
                        object result = data.ToBaseType();

                        // The comparison is on exact runtime type. If KeyMap expects Int32 but the
                        // vault yields Int64, this throws InconsistentDvKeyTypeException with the
                        // expected type first and the actual type second.
                        if (result.GetType() != KeyMap[action.key].Item2)
                        {
                            throw new InconsistentDvKeyTypeException($"Got type {result.GetType()} from the data vault, but was expecting {KeyMap[action.key].Item2}",
                                                                    KeyMap[action.key].Item2,
                                                                    result.GetType());
                        }

                        return result;
                    }),
                null);
    }
}
