/*
 * When the process runs as SYSTEM and the last saved version predates the first SYSTEM build,
 * copies configuration from the LocalService configuration directory into the active configuration
 * directory. The saved version is the registry value CstApplicationVersion, which
 * WindowsGlobalSettingsUpgradeExecutor overwrites later in the same pre-check list, so this check
 * must run before that one. A migration creates the target directory, copies the .json files and
 * then deletes the source directory. A failed delete is only logged and leaves the copies in
 * place.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Intel.Cst.Core.Util;
using Intel.Cst.Core.Util.Registry;
using System.Runtime.Versioning;

namespace Intel.Cst.Core.Conf.PreChecks.Windows;

internal class LocalSystemMigrationExecutor : IPreCheckExecutor
{
    private readonly ILogger<LocalSystemMigrationExecutor> logger;
    private readonly IWindowsIdentityHelper windowsIdentityHelper;
    private readonly IConfigDirectoryManager configDirectoryManager;
    private readonly IFileOperationHelper fileHelper;
    private readonly IRegistryAccessor registryAccessor;

    // The first version that runs as SYSTEM
    private const string CST_SYSTEM_USER_MINIMUM_VERSION = "2.0.10600.000";

    public LocalSystemMigrationExecutor(ILogger<LocalSystemMigrationExecutor> logger,
                                        IWindowsIdentityHelper windowsIdentityHelper,
                                        IConfigDirectoryManager configDirectoryManager,
                                        IFileOperationHelper fileHelper,
                                        IRegistryAccessor registryAccessor)
    {
        this.logger = logger;
        this.windowsIdentityHelper = windowsIdentityHelper;
        this.configDirectoryManager = configDirectoryManager;
        this.fileHelper = fileHelper;
        this.registryAccessor = registryAccessor;
    }

    public void ExecutePreCheck()
    {
        // Only a SYSTEM process migrates; IsLocalSystem itself throws if the process user cannot
        // be determined.
        if (!windowsIdentityHelper.IsLocalSystem())
        {
            // Not running as SYSTEM, nothing to do
            return;
        }

        // Get the version from the last config save
        var cstVersion = registryAccessor.GetRegistryValue("CstApplicationVersion");
        // A missing or empty stored version skips the version test and goes on toward migration.
        if (!string.IsNullOrEmpty(cstVersion))
        {
            if (Version.Parse(cstVersion) >= Version.Parse(CST_SYSTEM_USER_MINIMUM_VERSION))
            {
                // Version is 2.0.10600.0 or newer, SYSTEM is the right user
                return;
            }
        }

        var localServicePath = configDirectoryManager.GetLocalServiceConfigurationDirectory();

        logger.LogTrace($"{typeof(LocalSystemMigrationExecutor)}.{nameof(MigrateConfigurationToLocalSystem)}() Checking if local service has files to migrate from {localServicePath}...");
        // No LocalService directory means there is nothing to migrate.
        if(!fileHelper.DirectoryExists(localServicePath))
        {
            return;
        }

        logger.LogTrace($"{typeof(LocalSystemMigrationExecutor)}.{nameof(MigrateConfigurationToLocalSystem)}() Creating config directory...");
        var localSystemPath = configDirectoryManager.GetActiveConfigurationDirectory();
        var configDirectoryInfo = new DirectoryInfo(localSystemPath);
        // The target directory is made before any file is copied into it.
        configDirectoryManager.CreateConfigurationDirectory(configDirectoryInfo);

        logger.LogTrace($"{typeof(LocalSystemMigrationExecutor)}.{nameof(MigrateConfigurationToLocalSystem)}() Copying files...");
        MigrateConfigurationToLocalSystem(localServicePath, localSystemPath);
        // Only the delete is guarded; an exception from the copy above is not caught here and
        // reaches ConfigPreChecker.
        try
        {
            fileHelper.DeleteDirectory(localServicePath);
            logger.LogInformation($"{typeof(LocalSystemMigrationExecutor)}.{nameof(MigrateConfigurationToLocalSystem)}() Removed LocalService config directory; migration complete!");
        }
        catch (Exception)
        {
            logger.LogError($"{typeof(LocalSystemMigrationExecutor)}.{nameof(MigrateConfigurationToLocalSystem)}() Unable to remove LocalService config directory!");
        }
    }

    /// <summary>
    /// Migrates the configuration files from the source directory to the target directory.
    /// </summary>
    /// <param name="sourceDirectory">Source directory.</param>
    /// <param name="targetDirectory">Target directory.</param>
    private void MigrateConfigurationToLocalSystem(string sourceDirectory, string targetDirectory)
    {
        logger.LogInformation($"{typeof(LocalSystemMigrationExecutor)}.{nameof(MigrateConfigurationToLocalSystem)}() Migrating config files from LocalService to LocalSystem...");
        // Path.GetExtension is compared ordinally, so "settings.json" is copied but
        // "SETTINGS.JSON" is not. The returned count is only logged.
        int movedFileCount = fileHelper.CopyFiles(sourceDirectory, targetDirectory,
            (fileInfo) => Path.GetExtension(fileInfo.Name) == ".json");
        logger.LogInformation($"{typeof(LocalSystemMigrationExecutor)}.{nameof(MigrateConfigurationToLocalSystem)}() File migration complete! Moved {movedFileCount} files!");
    }
}
