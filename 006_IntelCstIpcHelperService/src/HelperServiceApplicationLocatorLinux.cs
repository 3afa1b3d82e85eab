using System;
using System.Runtime.Versioning;
namespace Intel.Cst.Ipc.HelperService
{
  /// <summary>
  /// Placeholder for Linux; both members always throw, so any query that needs the app path fails
  /// there.
  /// </summary>
  [SupportedOSPlatform("linux")]
  public class HelperServiceApplicationLocatorLinux : IHelperServiceApplicationLocator
  {
    public bool DoesSoftwareExistByName(string appNameToFind, string appFilter = "")
    {
      throw new PlatformNotSupportedException();
    }

    public string GetSoftwareAppPath()
    {
      throw new PlatformNotSupportedException();
    }
  }
}
