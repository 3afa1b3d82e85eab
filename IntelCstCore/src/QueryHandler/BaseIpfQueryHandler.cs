using Intel.Cst.Client;
using Intel.Cst.Core.Query;
using Intel.Cst.Core.Util;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Core.QueryHandler
{
    /// <summary>
    /// Provides a way to add new IPF query handlers without having to implement <see cref="IDataQueryHandler{TSource,TResult}"/> manually.
    ///
    /// Example use:
    ///
    /// class MyNewQueryHandler : BaseIpfQueryHandler{MyNewQuery, MyNewQueryResult}
    /// {
    ///     // Constructor
    ///     public MyNewQueryHandler(ILogger{BaseIpfQueryHandler{TQ, TO}} logger, IIpfCommandStrategyFactory ipfCommandStrategyFactory) : base(logger, ipfCommandStrategyFactory, commandConfiguration)
    ///     {
    ///
    ///     }
    ///
    ///     // The actual configuration for this query
    ///     private static readonly IpfCommandConfiguration{MyNewQuery, MyNewQueryResult} commandConfiguration = new (
    ///         "MyNewQueryHandler",
    ///         new IpfCoreCommandConfiguration{MyNewQuery, MyNewQueryResult} (
    ///             action => "<IPF COMMAND>",
    ///             action => { convert <MyNewQuery> to a valid Ipf.Data as an input or null},
    ///             action => { convert <MyNewQuery> to a valid Ipf.Data output type and size},
    ///             (action, data) => { convert <IPF RESPONSE TYPE> to <MyNewQueryResult> object}),
    ///         new IpfEfCommandConfiguration{MyNewQuery, MyNewQueryResult} (
    ///             "<IETM NODE>", // IPF IETM node name
    ///             action => { Return a dictionary with keys and values that will map to the parameters in the ExtensibleFramework ietm},
    ///             action => {Convert an <IPF UPDATE IETM RESPONSE TYPE> to an object of <MyNewQueryResult>},
    ///             (action, data) => { Convert <MyNewQuery> to an object of the <IPF GET IETM RESPONSE TYPE>}))
    ///     {
    ///     }
    /// }
    /// </summary>
    /// <typeparam name="TQ"></typeparam>
    /// <typeparam name="TO"></typeparam>
    abstract internal class BaseIpfQueryHandler<TQ, TO> : IDataQueryHandler<TQ, TO> where TQ : AbstractQuery
    {
        private readonly ILogger<BaseIpfQueryHandler<TQ, TO>> logger;
        /// <summary>
        /// The strategy is built once per handler from the static configuration and is then reused
        /// for every query.
        /// </summary>
        private readonly IIpfCommandStrategy<TQ, TO> ipfCommandStrategy;
        private readonly IpfCommandConfiguration<TQ, TO> commandConfiguration;

        protected BaseIpfQueryHandler(ILogger<BaseIpfQueryHandler<TQ, TO>> logger,
                                      IIpfCommandStrategyFactory ipfCommandStrategyFactory,
                                      IpfCommandConfiguration<TQ, TO> commandConfiguration)
        {
            this.logger = logger;
            this.commandConfiguration = commandConfiguration;
            // The factory picks the execution path from the configuration, which may carry only a
            // core command, only an EF command, or both.
            ipfCommandStrategy = ipfCommandStrategyFactory.GetIpfCommandStrategy(commandConfiguration);
        }

        /// <summary>
        /// Sends the given query to IPF for processing.
        /// </summary>
        /// <param name="dataToQuery">DataQuery Object with data that needs to be returned</param>
        /// <param name="stoppingToken">Cancellation Token</param>
        /// <returns></returns>
        public async ValueTask<TO> SendQuery(TQ dataToQuery, CancellationToken stoppingToken = default)
        {
            // A null query is rejected before any logging, so the trace calls below can always
            // format the query.
            if (dataToQuery == null)
            {
                throw new ArgumentNullException(nameof(dataToQuery));
            }
            // Structured placeholders keep the query and result as log fields instead of
            // interpolated text.
            logger.LogTrace("{ClassName}.{MethodName}({Action}) started", nameof(BaseIpfQueryHandler<TQ, TO>), nameof(SendQuery), dataToQuery);

            try
            {
                TO result = await ipfCommandStrategy.ExecuteCommand(dataToQuery);

                logger.LogTrace("{ClassName}.{MethodName}({Action}) ended with result {Result}", nameof(BaseIpfQueryHandler<TQ, TO>), nameof(SendQuery), dataToQuery, result);

                return result;
            }
            catch (Exception ex)
            {
                // Errors are written at trace level only and then rethrown, so the caller is
                // responsible for reporting a failure; the command name shows which configuration
                // failed.
                logger.LogTrace(ex, "{ClassName}.{MethodName}({Action}) Error sending IPF action {CommandName}! {Exception}", nameof(BaseIpfQueryHandler<TQ, TO>), nameof(SendQuery), dataToQuery, commandConfiguration.CommandName, ex);
                throw;
            }
        }
    }
}
