/*
 * On each start, records the running program version in the registry. When that version differs
 * from the one stored last time and the service parameter OverWriteSettingsFile is "Y", it also
 * copies ServiceSettings.json from the install directory into the active configuration directory.
 * A missing install path or a failed copy is only logged, so neither stops startup.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Intel.Cst.Core.Util;
using Intel.Cst.Core.Util.Registry;

namespace Intel.Cst.Core.Conf.PreChecks.Windows;

internal class WindowsGlobalSettingsUpgradeExecutor : IPreCheckExecutor
{
    private readonly ILogger<WindowsGlobalSettingsUpgradeExecutor> logger;
    private readonly IRegistryAccessor registryAccessor;
    private readonly IConfigDirectoryManager configDirectoryManager;
    private readonly IFileOperationHelper fileHelper;

    public WindowsGlobalSettingsUpgradeExecutor(ILogger<WindowsGlobalSettingsUpgradeExecutor> logger,
                                                IRegistryAccessor registryAccessor,
                                                IConfigDirectoryManager configDirectoryManager,
                                                IFileOperationHelper fileHelper)
    {
        this.registryAccessor = registryAccessor;
        this.logger = logger;
        this.configDirectoryManager = configDirectoryManager;
        this.fileHelper = fileHelper;
    }

    public void ExecutePreCheck()
    {
        logger.LogTrace($"{nameof(WindowsGlobalSettingsUpgradeExecutor)}.{nameof(ExecutePreCheck)}() Starting pre-checks for global settings.");

        string programVersion = Program.GetCstVersion();
        // The previous run's version must be read before the new one is written below; otherwise
        // the two would always match and no copy would ever happen.
        string lastRegistryVersion = registryAccessor.GetRegistryValue("CstApplicationVersion");
        // The override flag comes from the service's Parameters key, and only the exact string "Y"
        // enables it, so "y", "N" or a missing value leave the settings file untouched.
        string overwrite = registryAccessor.GetRegistryValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\IntelCstService\\Parameters", "OverWriteSettingsFile");
        bool overwriteDefaultSettings = overwrite == "Y";

        // Update the version in the registry
        registryAccessor.SetRegistryValue("CstApplicationVersion", programVersion);

        // If this is a new install or a version upgrade AND the overwrite setting is "Y", copy the global settings file from the INF install directory to the global settings folder
        if (programVersion != lastRegistryVersion
            && overwriteDefaultSettings)
        {
            // get the folder path for the inf file
            string? serviceInstallDirectory = configDirectoryManager.GetInstallPath();
            if (serviceInstallDirectory != null)
            {
                logger.LogInformation($"{nameof(WindowsGlobalSettingsUpgradeExecutor)}.{nameof(ExecutePreCheck)}() Version upgrade or new install detected, updating global settings file!");
                string sourceFile = Path.Combine(serviceInstallDirectory, "ServiceSettings.json");
                string destinationFile = Path.Combine(configDirectoryManager.GetActiveConfigurationDirectory(), "ServiceSettings.json");
                // The new version is already stored at this point, so if this copy fails, a later
                // start with the same program version will not try it again.
                CopySourceFileToDestination(sourceFile, destinationFile);
                logger.LogTrace($"{nameof(WindowsGlobalSettingsUpgradeExecutor)}.{nameof(ExecutePreCheck)}() Copied global settings file to destination.");
            }
            else
            {
                logger.LogError($"{nameof(WindowsGlobalSettingsUpgradeExecutor)}.{nameof(ExecutePreCheck)}() Version upgrade or new install detected, but was unable to get the INF install directory!");
            }
        }
    }

    private void CopySourceFileToDestination(string sourceFile, string destinationFile)
    {
        try
        {
            // Any exception from the copy is logged and swallowed, so the pre-check still
            // completes.
            fileHelper.CopyFile(sourceFile, destinationFile);
        }
        catch (Exception ex)
        {
            logger.LogError($"{nameof(WindowsGlobalSettingsUpgradeExecutor)}.{nameof(CopySourceFileToDestination)}() Unable to migrate file {sourceFile} due to exception: {ex}");
        }
    }
}
