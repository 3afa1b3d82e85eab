/*
 * Picks a strategy for a command when only the IPF Core SDK is in use. A configuration without a
 * Core part gets a NotAvailableStrategy and a warning. Otherwise a new IpfCoreCommandStrategy is
 * built from the shared logger factory and connection. Any EF part of the configuration is ignored
 * here.
 */
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Util
{
    internal class IpfCoreCommandStrategyFactory : IIpfCommandStrategyFactory
    {
        private readonly ILoggerFactory loggerFactory;
        private readonly ILogger<IpfCoreCommandStrategyFactory> logger;
        private readonly IConnectionUtility connectionUtility;

        public IpfCoreCommandStrategyFactory(ILoggerFactory loggerFactory, IConnectionUtility connectionUtility)
        {
            this.loggerFactory = loggerFactory;
            this.logger = loggerFactory.CreateLogger<IpfCoreCommandStrategyFactory>();
            this.connectionUtility = connectionUtility;
        }

        public IIpfCommandStrategy<TD, TR> GetIpfCommandStrategy<TD, TR>(IpfCommandConfiguration<TD, TR> commandConfiguration)
        {
            // Only the Core part is tested. A new strategy object is created on every call, and
            // nothing is cached between calls.
            if (commandConfiguration.IpfCoreCommandConfiguration == null)
            {
                logger.LogWarning("{ClassName}.{MethodName}() {Action} does not support IPF Core",
                    nameof(IpfCoreCommandStrategyFactory), nameof(GetIpfCommandStrategy), commandConfiguration.CommandName);
                return new NotAvailableStrategy<TD, TR>();
            }

            logger.LogTrace("{ClassName}.{MethodName}() Using IPF Core SDK for {Action}",
                nameof(IpfCoreCommandStrategyFactory), nameof(GetIpfCommandStrategy), commandConfiguration.CommandName);
            return new IpfCoreCommandStrategy<TD, TR>(loggerFactory, commandConfiguration.IpfCoreCommandConfiguration, connectionUtility);
        }
    }
}
