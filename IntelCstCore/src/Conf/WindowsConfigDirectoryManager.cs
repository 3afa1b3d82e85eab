/*
 * Resolves the Windows paths this service uses for configuration and builds the access rules for a
 * new settings directory. GetActiveConfigurationDirectory picks a settings folder from whether the
 * process runs as LocalService, while GetLocalServiceConfigurationDirectory always names the
 * LocalService profile's folder. CreateConfigurationDirectory builds a DirectorySecurity owned by
 * the process identity, fills it through AddConfigDirectoryFileSystemSecurity and creates the
 * directory with it. GetInstallPath reads the service's registry ImagePath and returns its
 * directory, which ConfigFileManipulator joins with ServiceSettings.json.
 */
using System.Runtime.Versioning;
using Intel.Cst.Core.Util.Registry;

namespace Intel.Cst.Core.Conf
{
    [SupportedOSPlatform("windows")]
    internal class WindowsConfigDirectoryManager : IConfigDirectoryManager
    {
        private readonly IWindowsIdentityHelper windowsIdentityHelper;
        private readonly IRegistryAccessor registryAccessor;
        /// <summary>
        /// Registry key of the service; GetInstallPath reads its ImagePath value.
        /// </summary>
        private const string CST_SERVICE_INF_REGISTRY_PATH = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\IntelCstService";

        public WindowsConfigDirectoryManager(IWindowsIdentityHelper windowsIdentityHelper, IRegistryAccessor registryAccessor)
        {
            this.windowsIdentityHelper = windowsIdentityHelper;
            this.registryAccessor = registryAccessor;
        }

        public string GetLocalServiceConfigurationDirectory()
        {
            // Path.Join, unlike Path.Combine, keeps the second part despite its leading backslash
            // and adds no extra separator. With a Windows folder of C:\Windows the result is
            // C:\Windows\ServiceProfiles\LocalService\AppData\Roaming\Intel(R)\WELNOBEX\settings,
            // whatever account the process runs under.
            return Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"\ServiceProfiles\LocalService\AppData\Roaming\Intel(R)\WELNOBEX\settings");
        }

        public string GetActiveConfigurationDirectory()
        {
            bool localServiceAccount = windowsIdentityHelper.IsLocalService();

            // LocalService uses its roaming ApplicationData folder, which for that account
            // normally lies in the profile folder named in GetLocalServiceConfigurationDirectory.
            // Every other account uses its local, non-roaming folder.
            var baseDirPath = localServiceAccount ?
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) :
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // The vendor folder name also depends on the account: "Intel(R)" for LocalService, as
            // in GetLocalServiceConfigurationDirectory, and "Intel" for every other account.
            var welnobexSubfolder = localServiceAccount ? "Intel(R)" : "Intel";

            string[] welnobexDirPathParts =
            {
                baseDirPath,
                welnobexSubfolder,
                "WELNOBEX",
                "settings"
            };

            // No part starts with a separator, so Combine keeps all four. For example, a
            // non-LocalService account gets <LocalApplicationData>\Intel\WELNOBEX\settings.
            return Path.Combine(welnobexDirPathParts);

        }

        /// <summary>
        /// Grants one set of rights to the process identity, LocalSystem and the Administrator
        /// identity. ContainerInherit and ObjectInherit with PropagationFlags.None make each rule
        /// apply to the directory and be inherited by its subfolders and files. The set covers
        /// reading, writing and appending data, attributes and extended attributes, traversal,
        /// delete, reading permissions and synchronize. These rules grant no ChangePermissions,
        /// TakeOwnership or DeleteSubdirectoriesAndFiles. The ref parameter is never reassigned;
        /// the rules go into the caller's object.
        /// </summary>
        public void AddConfigDirectoryFileSystemSecurity(ref System.Security.AccessControl.FileSystemSecurity security)
        {
            // If any AddAccessRule here throws, the rules already added stay in security and the
            // catch then adds FullControl for all three identities.
            try
            {
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(windowsIdentityHelper.ProcessIdentity,
                                                                                              System.Security.AccessControl.FileSystemRights.ListDirectory |
                                                                                              System.Security.AccessControl.FileSystemRights.CreateFiles | System.Security.AccessControl.FileSystemRights.AppendData |
                                                                                              System.Security.AccessControl.FileSystemRights.ReadExtendedAttributes | System.Security.AccessControl.FileSystemRights.WriteExtendedAttributes |
                                                                                              System.Security.AccessControl.FileSystemRights.ExecuteFile | System.Security.AccessControl.FileSystemRights.ReadAttributes |
                                                                                              System.Security.AccessControl.FileSystemRights.WriteAttributes |
                                                                                              System.Security.AccessControl.FileSystemRights.Delete | System.Security.AccessControl.FileSystemRights.ReadPermissions |
                                                                                              System.Security.AccessControl.FileSystemRights.Synchronize,
                                                                                              System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                                                                                              System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(windowsIdentityHelper.LocalSystem,
                                                                                              System.Security.AccessControl.FileSystemRights.ListDirectory |
                                                                                              System.Security.AccessControl.FileSystemRights.CreateFiles | System.Security.AccessControl.FileSystemRights.AppendData |
                                                                                              System.Security.AccessControl.FileSystemRights.ReadExtendedAttributes | System.Security.AccessControl.FileSystemRights.WriteExtendedAttributes |
                                                                                              System.Security.AccessControl.FileSystemRights.ExecuteFile | System.Security.AccessControl.FileSystemRights.ReadAttributes |
                                                                                              System.Security.AccessControl.FileSystemRights.WriteAttributes |
                                                                                              System.Security.AccessControl.FileSystemRights.Delete | System.Security.AccessControl.FileSystemRights.ReadPermissions |
                                                                                              System.Security.AccessControl.FileSystemRights.Synchronize,
                                                                                              System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                                                                                              System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(windowsIdentityHelper.AdministratorIdentity,
                                                                                              System.Security.AccessControl.FileSystemRights.ListDirectory |
                                                                                              System.Security.AccessControl.FileSystemRights.CreateFiles | System.Security.AccessControl.FileSystemRights.AppendData |
                                                                                              System.Security.AccessControl.FileSystemRights.ReadExtendedAttributes | System.Security.AccessControl.FileSystemRights.WriteExtendedAttributes |
                                                                                              System.Security.AccessControl.FileSystemRights.ExecuteFile | System.Security.AccessControl.FileSystemRights.ReadAttributes |
                                                                                              System.Security.AccessControl.FileSystemRights.WriteAttributes |
                                                                                              System.Security.AccessControl.FileSystemRights.Delete | System.Security.AccessControl.FileSystemRights.ReadPermissions |
                                                                                              System.Security.AccessControl.FileSystemRights.Synchronize,
                                                                                              System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                                                                                              System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
            }
            catch
            {
                // Fallback for less secure but safer in the most general sense
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(windowsIdentityHelper.ProcessIdentity, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                // These FullControl rules use the constructor without inheritance flags, so they
                // apply to the directory itself and are not inherited by the files and subfolders
                // created in it.
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(windowsIdentityHelper.LocalSystem, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(windowsIdentityHelper.AdministratorIdentity, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            }
        }

            public void CreateConfigurationDirectory(DirectoryInfo configDirInfo)
            {
                // The variable is typed as FileSystemSecurity because a ref argument must match
                // the parameter type exactly. The cast back to DirectorySecurity when creating the
                // directory always succeeds, because the object was created as one.
                System.Security.AccessControl.FileSystemSecurity security = new System.Security.AccessControl.DirectorySecurity();

                // The owner is set here, so the directory is created with the process identity as
                // its owner.
                security.SetOwner(windowsIdentityHelper.ProcessIdentity);
                AddConfigDirectoryFileSystemSecurity(ref security);

                // Passing the security object to Create applies the owner and rules as the
                // directory is created, not in a second step.
                configDirInfo.Create((System.Security.AccessControl.DirectorySecurity)security);
            }

        public string GetInstallPath()
        {
            // ImagePath holds the path of the service executable, so C:\Dir\Service.exe gives
            // C:\Dir.
            string folder = registryAccessor.GetRegistryValue(CST_SERVICE_INF_REGISTRY_PATH, @"ImagePath");
            string? rootPath = Path.GetDirectoryName(folder);
            return rootPath;
        }
    }
}
