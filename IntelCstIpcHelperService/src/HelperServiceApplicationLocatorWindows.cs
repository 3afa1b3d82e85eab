/*
 * Windows locator that answers from the registry through IHelperServiceRegistryUtility.
 * DoesSoftwareExistByName looks under SOFTWARE\Classes for an AppUserModelID value for the app
 * name, and appFilter is not passed on. GetSoftwareAppPath returns whatever path the registry
 * utility reads.
 */
using System;
using System.Runtime.Versioning;

namespace Intel.Cst.Ipc.HelperService
{
  [SupportedOSPlatform("windows")]
  public class HelperServiceApplicationLocatorWindows : IHelperServiceApplicationLocator
  {
    private readonly IHelperServiceRegistryUtility registryUtility;
    private readonly String softwareClassesPath = @"SOFTWARE\Classes";
    private readonly String appIdKey = "AppUserModelID";

    public HelperServiceApplicationLocatorWindows(IHelperServiceRegistryUtility registryUtility)
    {
      this.registryUtility = registryUtility;
    }

    public bool DoesSoftwareExistByName(string appNameToFind, string appFilter = "")
    {
      bool result = registryUtility.DoesKeyValueExistByName(appNameToFind, appIdKey, softwareClassesPath);
      return result;
    }

    public string GetSoftwareAppPath()
    {
      return registryUtility.GetSoftwareAppPathFromRegistry();
    }

  }
}
