/*
 * Declares user queries: the default global mode user, the current user id, checks for global and
 * local mode, and whether a user may issue commands.
 */
using System;
using System.Security.Principal;

namespace Intel.Cst.Core.Conf
{
    internal interface IUserUtility
    {
        string DefaultGlobalModeUser { get; }
        string GetCurrentUserId();
        bool IsGlobalModeUser(string username);
        Tuple<string,bool> IsLocalModeUser(string username);
        bool CommandAllowedForUser(string username);
    }
}
