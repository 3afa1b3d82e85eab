using System;
using System.Runtime.Versioning;
namespace Intel.Cst.Ipc.HelperService
{
  /// <summary>
  /// Looks in the user's applications folder, $XDG_DATA_HOME/applications (by default
  /// ~/.local/share/applications), where per-user apps place their .desktop entries.
  /// </summary>
  [SupportedOSPlatform("linux")]
  public class HelperServiceApplicationLocatorLinux : IHelperServiceApplicationLocator
  {
    /// <summary>
    /// appFilter is not used here; the search looks for a .desktop entry whose file name contains
    /// the app name.
    /// </summary>
    public bool DoesSoftwareExistByName(string appNameToFind, string appFilter = "")
    {
      string appPath = GetSoftwareAppPath();
      return Directory.Exists(appPath) && Directory.EnumerateFiles(appPath, "*.desktop").Any(f => Path.GetFileName(f).Contains(appNameToFind));
    }

    public string GetSoftwareAppPath()
    {
      // LocalApplicationData is $XDG_DATA_HOME when set, else ~/.local/share.
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "applications");
    }
  }
}
