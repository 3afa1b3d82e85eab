/*
 * Declares a single entry point that performs the configuration pre-checks.
 */
namespace Intel.Cst.Core.Conf.PreChecks
{

    internal interface IConfigPreChecker
    {
        void PerformConfigPreChecks();
    }
}
