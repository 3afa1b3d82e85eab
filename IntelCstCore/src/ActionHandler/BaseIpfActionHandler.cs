/*
 * Sends an action to the platform through an IPF command strategy, sharing one path for every
 * concrete handler. Each handler passes a static command configuration to this constructor, which
 * asks the factory for a strategy once and keeps it for the handler's life. SendAction checks the
 * action, hands it to that strategy and logs start and end at trace level. It returns true, or
 * rethrows whatever the strategy threw and leaves subclasses to decide whether to catch it.
 */
using Intel.Cst.Core.Action;
using Intel.Cst.Core.Util;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Core.ActionHandler
{
    internal abstract class BaseIpfActionHandler<T> : IActionHandler<T> where T : IAction
    {
        protected readonly ILogger<BaseIpfActionHandler<T>> logger;

        private readonly IpfCommandConfiguration<T, object> commandConfiguration;
        protected readonly IIpfCommandStrategy<T, object> ipfCommandStrategy;

        protected BaseIpfActionHandler(ILogger<BaseIpfActionHandler<T>> logger,
            IIpfCommandStrategyFactory ipfCommandStrategyFactory,
            IpfCommandConfiguration<T, object> commandConfiguration)
        {
            this.logger = logger;
            this.commandConfiguration = commandConfiguration;
            // The strategy is built once here. The derived classes pass their static configuration
            // fields, which are initialized before this access, so the factory never receives a
            // half-built configuration.
            this.ipfCommandStrategy = ipfCommandStrategyFactory.GetIpfCommandStrategy(this.commandConfiguration);
        }

        public virtual async ValueTask<bool> SendAction(T actionToTake, CancellationToken stoppingToken = default)
        {
            // A null action is rejected before any logging or strategy call, so the strategy never
            // sees null.
            if (actionToTake is null)
            {
                throw new ArgumentNullException(nameof(actionToTake));
            }
            logger.LogTrace("{ClassName}.{MethodName}({Action}) started", nameof(BaseIpfActionHandler<T>), nameof(SendAction), actionToTake);
            try
            {
                await this.ipfCommandStrategy.ExecuteCommand(actionToTake);
            }
            catch (Exception e)
            {
                logger.LogTrace(e, "{ClassName}.{MethodName}({Action}) Error sending IPF action {CommandName}! {Exception}",
                    nameof(BaseIpfActionHandler<T>), nameof(SendAction), actionToTake, commandConfiguration.CommandName, e);
                // A bare throw keeps the original stack trace. This base method therefore never
                // returns false: it either returns true or throws.
                throw;
            }
            logger.LogTrace("{ClassName}.{MethodName}({Action}) ended", nameof(BaseIpfActionHandler<T>), nameof(SendAction), actionToTake);
            return true;
        }
    }
}
