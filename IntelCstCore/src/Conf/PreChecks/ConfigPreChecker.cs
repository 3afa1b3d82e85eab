/*
 * Runs the pre-checks supplied by the platform's factory, one after another in the factory's
 * order. The first check that throws stops the rest. The error is logged and rethrown with its
 * stack intact, so startup sees the failure, and a failure inside GetPreChecks is handled the same
 * way.
 */
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Conf.PreChecks;

internal class ConfigPreChecker : IConfigPreChecker
{
    private readonly ILogger<ConfigPreChecker> logger;
    private readonly IPreCheckFactory preCheckFactory;

    public ConfigPreChecker(ILogger<ConfigPreChecker> logger, IPreCheckFactory preCheckFactory)
    {
        this.logger = logger;
        this.preCheckFactory = preCheckFactory;
    }

    public void PerformConfigPreChecks()
    {
        try
        {
            IEnumerable<IPreCheckExecutor> preCheckExecutors = preCheckFactory.GetPreChecks();
            foreach (IPreCheckExecutor check in preCheckExecutors)
            {
                check.ExecutePreCheck();
            }
        }
        catch (Exception exception)
        {
            logger.LogError($"{nameof(ConfigPreChecker)}.{nameof(PerformConfigPreChecks)}() Error handling configuration pre-checks: {exception}.");
            throw;
        }
    }
}
