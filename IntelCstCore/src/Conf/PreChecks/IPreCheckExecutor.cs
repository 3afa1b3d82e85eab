/*
 * Declares one pre-check, which is run by calling ExecutePreCheck.
 */
namespace Intel.Cst.Core.Conf.PreChecks
{
    public interface IPreCheckExecutor
    {
        void ExecutePreCheck();
    }
}
