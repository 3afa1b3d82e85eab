/*
 * Chooses, for each command, between the IPF-EF SDK, the IPF Core SDK and a NotAvailableStrategy.
 * EF is chosen only when the command has an EF part, the connected EF version is at least its
 * minimum, and the configured path exists on the EF connection. For ExecuteCommand, the command
 * name must also exist under that path. Otherwise a Core part is used if present. EF strategies
 * are picked by execution type and share the EF connection, while Core strategies use the Core
 * connection.
 */
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Util
{
    internal class IpfEfCommandStrategyFactory : IIpfCommandStrategyFactory
    {
        private readonly ILoggerFactory loggerFactory;
        private readonly ILogger<IpfEfCommandStrategyFactory> logger;
        private readonly IEfConnection efConnection;
        private readonly IConnectionUtility coreConnection;

        public IpfEfCommandStrategyFactory(ILoggerFactory loggerFactory, IEfConnection efConnection, IConnectionUtility coreConnection)
        {
            this.loggerFactory = loggerFactory;
            this.logger = loggerFactory.CreateLogger<IpfEfCommandStrategyFactory>();

            this.efConnection = efConnection;
            this.coreConnection = coreConnection;
        }

        /// <summary>
        /// This builds the same strategy as the Core-only factory, but with the Core connection
        /// held by this factory.
        /// </summary>
        private IIpfCommandStrategy<TD, TR> CreateCoreActionStrategy<TD, TR>(IpfCoreCommandConfiguration<TD, TR> commandConfiguration)
        {
            return new IpfCoreCommandStrategy<TD, TR>(loggerFactory, commandConfiguration, coreConnection);
        }

        private IIpfCommandStrategy<TD, TR> CreateEfActionStrategy<TD, TR>(IpfEfCommandConfiguration<TD, TR> commandConfiguration)
        {
            // The configuration constructor already rejects undefined values, so the default
            // branch is reached only for a defined execution type that has no case here.
            switch (commandConfiguration.ExecutionType)
            {
                case IpfEfExecutionType.ExecuteCommand:
                    return new EfExecuteCommandStrategy<TD, TR>(loggerFactory, commandConfiguration, efConnection);
                case IpfEfExecutionType.GetNode:
                    return new EfGetNodeStrategy<TD, TR>(loggerFactory, commandConfiguration, efConnection);
                case IpfEfExecutionType.GetValue:
                    return new EfGetValueStrategy<TD, TR>(loggerFactory, commandConfiguration, efConnection);
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(commandConfiguration), "Bad IPF-EF execution type!");
            }
        }


        /// <summary>
        /// Checks the EF connection for whatever the execution type needs. ExecuteCommand requires
        /// the named command under the path, while GetNode and GetValue require only the node at
        /// the path.
        /// </summary>
        private bool ConfigurationToPathOk<TD, TR>(IpfEfCommandConfiguration<TD, TR> configuration)
        {
            switch (configuration.ExecutionType)
            {
                case IpfEfExecutionType.ExecuteCommand:
                    return efConnection.CommandExists(configuration.EfSdkCommandPath, configuration.EfCommandName);
                case IpfEfExecutionType.GetNode:
                    return efConnection.NodeExists(configuration.EfSdkCommandPath);
                case IpfEfExecutionType.GetValue:
                    return efConnection.NodeExists(configuration.EfSdkCommandPath);
                default:
                    throw new System.ArgumentException("Invalid execution type!", nameof(configuration));
            }
        }

        /// <summary>
        /// Both conditions are computed before they are combined, so both appear in the trace log.
        /// For example, with EF version 2.0 and a minimum of 2.1, efVersionOk is false and the
        /// result is false even if the path exists, yet the path is still queried.
        /// </summary>
        private bool OkToUseEf<TD, TR>(IpfCommandConfiguration<TD, TR> configuration)
        {
            if (configuration.IpfEfCommandConfiguration == null)
            {
                return false; // Nothing in configuration
            }

            var efVersionOk = efConnection.EfVersion >= configuration.IpfEfCommandConfiguration.MinimumEfVersion;

            bool efPathOk;
            // An exception from the existence check counts as a missing path. The command then
            // falls back to Core instead of making strategy selection fail.
            try
            {
                efPathOk = ConfigurationToPathOk(configuration.IpfEfCommandConfiguration);
            }
            catch (System.Exception exception)
            {
                efPathOk = false;
                logger.LogTrace(exception, "{ClassName}.{MethodName}() {CommandName} - Exception checking path {PathName}: {Exception} ",
                    nameof(IpfEfCommandStrategyFactory), nameof(GetIpfCommandStrategy),
                    configuration.CommandName, configuration.IpfEfCommandConfiguration.EfSdkCommandPath,
                    exception);
            }

            logger.LogTrace("{ClassName}.{MethodName}() {CommandName} - EF version OK? {VersionOk} EF path exists? {PathOk}",
                nameof(IpfEfCommandStrategyFactory), nameof(GetIpfCommandStrategy),
                configuration.CommandName,
                efVersionOk,
                efPathOk);

            return efVersionOk && efPathOk;
        }


        /// <summary>
        /// A new strategy is built on every call, and the EF checks query the connection each time.
        /// The choice can therefore differ between calls if the EF version or the available paths
        /// change.
        /// </summary>
        public IIpfCommandStrategy<TD, TR> GetIpfCommandStrategy<TD, TR>(IpfCommandConfiguration<TD, TR> commandConfiguration)
        {
            IIpfCommandStrategy<TD, TR> result;
            if (OkToUseEf(commandConfiguration))
            {
                logger.LogDebug("{ClassName}.{MethodName}() Using IPF-EF SDK for {Action}",
                            nameof(IpfEfCommandStrategyFactory), nameof(GetIpfCommandStrategy), commandConfiguration.CommandName);
                result = CreateEfActionStrategy(commandConfiguration.IpfEfCommandConfiguration);
            }
            else if (commandConfiguration.IpfCoreCommandConfiguration != null)
            {
                logger.LogDebug("{ClassName}.{MethodName}() Using IPF Core SDK for {Action} because EF requirements were not met or command does not use EF",
                         nameof(IpfEfCommandStrategyFactory), nameof(GetIpfCommandStrategy), commandConfiguration.CommandName);
                result = CreateCoreActionStrategy(commandConfiguration.IpfCoreCommandConfiguration);
            }
            else
            {
                logger.LogWarning("{ClassName}.{MethodName}() No IPF Core configuration available, this action will not be functional",
                        nameof(IpfCoreCommandStrategyFactory), nameof(CreateCoreActionStrategy));
                // Returned so the caller still receives a strategy object even when neither SDK
                // can run the command.
                result = new NotAvailableStrategy<TD, TR>();
            }

            return result;
        }
    }
}
