/*
 * Declares a source that supplies the pre-check executors to run, as a sequence.
 */
using System.Collections.Generic;

namespace Intel.Cst.Core.Conf.PreChecks
{
    public interface IPreCheckFactory
    {
        IEnumerable<IPreCheckExecutor> GetPreChecks();
    }
}
