/*
 * Searches the Windows registry for installed software and locates the current identity's app
 * packages folder. DoesKeyValueExistByName searches the current user hive under a base path, first
 * in the 32-bit view and then in the 64-bit view. It opens each child key, optionally filtered by
 * a name prefix, and checks that child's own subkeys for a string value starting with the wanted
 * text. GetSoftwareAppPathFromRegistry looks up the process identity's SID in the machine profile
 * list. It then appends the packages folder to that profile path.
 */
using log4net.Core;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using System.Security.Principal;

namespace Intel.Cst.Ipc.HelperService
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class HelperServiceRegistryUtility : IHelperServiceRegistryUtility
    {
        const string USER_PROFILES_PATH = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\";
        const string APP_PACKAGES_PATH = @"AppData\Local\Packages";
        const string APP_DATA_PATH_KEY = @"ProfileImagePath";
        public bool DoesKeyValueExistByName(string keyValueToFind, string propToCheck, string basePath, string keyFilter = "")
        {
            // The 64-bit view is read only when the 32-bit view finds nothing.
            bool isKeyValueInstalled = DoesKeyValueExistPerArch(keyValueToFind, propToCheck, RegistryView.Registry32, basePath, keyFilter);

            if (!isKeyValueInstalled)
            {
                isKeyValueInstalled = DoesKeyValueExistPerArch(keyValueToFind, propToCheck, RegistryView.Registry64, basePath, keyFilter);
            }
            return isKeyValueInstalled;
        }

        private static bool DoesKeyValueExistPerArch(string keyValueToFind, string propToCheck, RegistryView targetArch, string basePath, string keyFilter = "")
        {
            bool isKeyValueInstalled = false;

            RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, targetArch);
            // A missing base path gives null here, and the method then returns false.
            RegistryKey? appKey = baseKey.OpenSubKey(basePath);

            if (appKey != null)
            {
                string[] subKeyNames = appKey.GetSubKeyNames();
                foreach (string s in subKeyNames)
                {
                    // StartsWith with an empty string is true, so an empty keyFilter accepts every
                    // subkey.
                    if (s.StartsWith(keyFilter) || keyFilter == "")
                    {
                        RegistryKey? appKeySub = appKey.OpenSubKey(s);
                        isKeyValueInstalled = DoesKeyValueExistByAppKey(appKeySub, propToCheck, keyValueToFind);
                        if (isKeyValueInstalled)
                        {
                            break;
                        }
                    }
                }
            }

            return isKeyValueInstalled;
        }

        /// <summary>
        /// The search runs one level below the key passed in, so values are read from grandchildren
        /// of basePath, never from its direct children.
        /// </summary>
        private static bool DoesKeyValueExistByAppKey(RegistryKey? appKey, string propToCheck, string valueToCheck)
        {
            bool isKeyValueInstalled = false;

            if (appKey != null)
            {
                string[] appSubKeyNames = appKey.GetSubKeyNames();
                foreach (string SubKeyName in appSubKeyNames)
                {
                    RegistryKey? appKeyToCheck = appKey.OpenSubKey(SubKeyName);
                    // A subkey that cannot be opened, or a missing value, gives null. A non-string
                    // value such as a DWORD fails the cast. All three cases are skipped.
                    object? appKeyValue = appKeyToCheck?.GetValue(propToCheck);
                    string? appKeyString = appKeyValue as string;
                    if (appKeyString != null)
                    {
                        // This is a prefix match: a value of "App 2.1" matches a valueToCheck of
                        // "App".
                        if (appKeyString.StartsWith(valueToCheck))
                        {
                            isKeyValueInstalled = true;
                            break;
                        }
                    }
                }
            }

            return isKeyValueInstalled;
        }

        public string? GetSoftwareAppPathFromRegistry()
        {
            string? appDevicePath = null;
            // The profile lookup is keyed by SID string, so without one no path can be built.
            string? userId = GetUserSid();

            if (userId == null)
            {
                return null;
            }

            string validPath = USER_PROFILES_PATH + userId;
            RegistryKey? windowsKey = Registry.LocalMachine.OpenSubKey(validPath);
            string? profilePath = windowsKey?.GetValue(APP_DATA_PATH_KEY) as string;

            if (profilePath != null)
            {
                appDevicePath = Path.Combine(profilePath, APP_PACKAGES_PATH);
            }

            return appDevicePath;
        }

        private static string? GetUserSid()
        {
            // The SID belongs to the running process identity, so under a service account this is
            // that account's profile.
            SecurityIdentifier? userSid = WindowsIdentity.GetCurrent().User;
            if (userSid == null)
            {
                return null;
            }
            else
            {
                return userSid.ToString();
            }
        }
    }
}
