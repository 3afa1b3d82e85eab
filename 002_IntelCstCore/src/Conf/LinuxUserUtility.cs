using System.Runtime.Versioning;
using Intel.Cst.Core.Util;

namespace Intel.Cst.Core.Conf;
/// <summary>
/// Linux stub: only the global user name is defined and every other member throws.
/// </summary>
[SupportedOSPlatform("linux")]
internal class LinuxUserUtility : IUserUtility
{
    public string DefaultGlobalModeUser => "root";

    public string GetCurrentUserId()
    {
        throw new NotImplementedException();
    }

    public bool IsGlobalModeUser(string username)
    {
        throw new NotImplementedException();
    }

    Tuple<string, bool> IUserUtility.IsLocalModeUser(string username)
    {
        throw new NotImplementedException();
    }

    public bool CommandAllowedForUser(string username)
    {
        throw new NotImplementedException();
    }
}
