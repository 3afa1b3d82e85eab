/*
 * Looks up the launcher service by name through the service controller and, when it exists, stops
 * it and then deletes it. Each of the three steps catches its own exceptions and logs a warning,
 * so this pre-check never fails startup. A failed lookup counts as not installed, and a failed
 * stop still lets the delete be tried.
 */
using Microsoft.Extensions.Logging;
using System.Runtime.Versioning;
using Intel.Cst.Core.Util;
using System.ServiceProcess;

namespace Intel.Cst.Core.Conf.PreChecks.Windows;

/// <summary>
/// Stops and removes the obsolete CST Support Utility Service Launcher service, logging a warning if it does not succeed.
/// </summary>
public class HelperLauncherExecutor : IPreCheckExecutor
{
    const string LAUNCHER_SERVICE_NAME = @"IntelCstSupportService";
    /// <summary>
    /// Timeout handed to IServiceController.StopService; that method decides its unit.
    /// </summary>
    const double LAUNCHER_STOP_TIMEOUT = 3000;

    private readonly ILogger<HelperLauncherExecutor> logger;
    private readonly IServiceController serviceController;

    public HelperLauncherExecutor(ILogger<HelperLauncherExecutor> logger, IServiceController serviceController)
    {
        this.logger = logger;
        this.serviceController = serviceController;
    }


    private bool IsLauncherInstalled()
    {
        try
        {
            return serviceController.DoesServiceExist(LAUNCHER_SERVICE_NAME);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, $"{{ClassName}}.{{MethodName}}() Unable to enumerate installed services: {{Exception}}",
                nameof(HelperLauncherExecutor), nameof(ExecutePreCheck), e);
            // Returning false here means a lookup error skips both the stop and the delete.
            return false;
        }
    }

    private void StopLauncher()
    {
        try
        {
            serviceController.StopService(LAUNCHER_SERVICE_NAME, LAUNCHER_STOP_TIMEOUT);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, $"{{ClassName}}.{{MethodName}}() Unable to stop launcher service: {{Exception}}",
                nameof(HelperLauncherExecutor), nameof(StopLauncher), e);
        }
    }

    private void DeleteLauncher()
    {
        try
        {
            serviceController.DeleteService(LAUNCHER_SERVICE_NAME);
            logger.LogTrace($"{nameof(HelperLauncherExecutor)}.{nameof(ExecutePreCheck)}() Deleted legacy helper service launcher");
        }
        catch (Exception e)
        {
            logger.LogWarning(e, $"{{ClassName}}.{{MethodName}}() Unable to disable launcher service: {{Exception}}",
                nameof(HelperLauncherExecutor), nameof(DeleteLauncher), e);
        }
    }

    public void ExecutePreCheck()
    {
        if(IsLauncherInstalled())
        {
            // Stop comes before delete, and the delete runs whether or not the stop worked, since
            // StopLauncher swallows its own errors.
            StopLauncher();
            DeleteLauncher();
        }
        else
        {
            logger.LogTrace($"{nameof(HelperLauncherExecutor)}.{nameof(ExecutePreCheck)}() Legacy helper service launcher is not installed or not active, nothing to do");
        }
    }
}
