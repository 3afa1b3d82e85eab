/*
 * Supplies the Linux pre-check list: a new empty list on every call, so ConfigPreChecker runs
 * nothing on Linux.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Runtime.Versioning;

namespace Intel.Cst.Core.Conf.PreChecks.Linux;

[SupportedOSPlatform("linux")]
internal class LinuxPreCheckFactory : IPreCheckFactory
{
    public IEnumerable<IPreCheckExecutor> GetPreChecks()
    {
        return new List<IPreCheckExecutor>();
    }
}
