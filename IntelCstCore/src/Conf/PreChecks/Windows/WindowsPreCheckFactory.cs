/*
 * Builds the Windows pre-check list, giving each executor the shared helpers and a logger created
 * for its own type. The order matters because ConfigPreChecker runs the checks in sequence and
 * stops at the first exception. The SYSTEM identity check comes first, so nothing else runs under
 * another account. The LocalService migration reads the stored CstApplicationVersion before the
 * settings upgrade overwrites it, and the launcher cleanup runs last.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Intel.Cst.Core.Util;
using Intel.Cst.Core.Util.Registry;
using System.Runtime.Versioning;

namespace Intel.Cst.Core.Conf.PreChecks.Windows;

[SupportedOSPlatform("windows")]
internal class WindowsPreCheckFactory : IPreCheckFactory
{
    private readonly ILoggerFactory loggerFactory;
    private readonly IWindowsIdentityHelper windowsIdentityHelper;
    private readonly IConfigDirectoryManager configDirectoryManager;
    private readonly IRegistryAccessor registryAccessor;
    private readonly IFileOperationHelper fileHelper;
    private readonly IServiceController serviceController;

    public WindowsPreCheckFactory(ILoggerFactory loggerFactory,
                                  IWindowsIdentityHelper windowsIdentityHelper,
                                  IConfigDirectoryManager configDirectoryManager,
                                  IRegistryAccessor registryAccessor,
                                  IFileOperationHelper fileHelper,
                                  IServiceController serviceController)
    {
        this.loggerFactory = loggerFactory;
        this.windowsIdentityHelper = windowsIdentityHelper;
        this.configDirectoryManager = configDirectoryManager;
        this.registryAccessor = registryAccessor;
        this.fileHelper = fileHelper;
        this.serviceController = serviceController;
    }

    public IEnumerable<IPreCheckExecutor> GetPreChecks()
    {
        // A fresh list and fresh executors are made on every call; only the injected helpers are
        // shared between them.
        var preChecks = new List<IPreCheckExecutor>();

        preChecks.Add(new ProcessIdentityCheckExecutor(windowsIdentityHelper));
        preChecks.Add(new LocalSystemMigrationExecutor(loggerFactory.CreateLogger<LocalSystemMigrationExecutor>(), windowsIdentityHelper, configDirectoryManager, fileHelper, registryAccessor));
        preChecks.Add(new WindowsGlobalSettingsUpgradeExecutor(loggerFactory.CreateLogger<WindowsGlobalSettingsUpgradeExecutor>(), registryAccessor, configDirectoryManager, fileHelper));
        preChecks.Add(new HelperLauncherExecutor(loggerFactory.CreateLogger<HelperLauncherExecutor>(), serviceController));

        return preChecks;
    }
}
