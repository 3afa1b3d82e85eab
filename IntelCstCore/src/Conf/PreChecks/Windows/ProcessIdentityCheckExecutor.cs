/*
 * Stops startup unless the process runs as SYSTEM by throwing UnauthorizedAccessException, which
 * ConfigPreChecker logs and rethrows. IsLocalSystem throws the same exception type when the
 * process user is unknown.
 */
namespace Intel.Cst.Core.Conf.PreChecks.Windows;

internal class ProcessIdentityCheckExecutor : IPreCheckExecutor
{
    private readonly IWindowsIdentityHelper windowsIdentityHelper;

    public ProcessIdentityCheckExecutor(IWindowsIdentityHelper windowsIdentityHelper)
    {
        this.windowsIdentityHelper = windowsIdentityHelper;
    }

    public void ExecutePreCheck()
    {
        if (!windowsIdentityHelper.IsLocalSystem())
        {
            throw new UnauthorizedAccessException("WELNOBEX must be run as NT AUTHORITY\\SYSTEM!");
        }
    }
}
