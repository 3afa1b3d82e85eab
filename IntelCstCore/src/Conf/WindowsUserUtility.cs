/*
 * Applies the Windows user rules. The current user is the one signed in to the active console
 * session, read through the terminal services proxy, and the global-mode user is the account whose
 * SID is LocalSystem. IsLocalModeUser and CommandAllowedForUser query the console user afresh on
 * every call and combine it with the SYSTEM check. Only CommandAllowedForUser lets SYSTEM through
 * when the console user cannot be read.
 */
using Intel.Cst.Core.Util;
using Microsoft.Extensions.Logging;
using log4net.Util;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Intel.Cst.Core.Conf;

[SupportedOSPlatform("windows")]
internal class WindowsUserUtility : IUserUtility
{
    private readonly ILogger<WindowsUserUtility> logger;
    private readonly IWindowsTerminalServicesProxy wtsProxy;

    /// <summary>
    /// The well known SID for Local System.
    /// </summary>
    private readonly SecurityIdentifier localSystemSid = new(WellKnownSidType.LocalSystemSid, null);

    /// <inheritdoc/>
    public string DefaultGlobalModeUser { get; }

    public WindowsUserUtility(ILogger<WindowsUserUtility> logger, IWindowsTerminalServicesProxy wtsProxy)
    {
        this.logger = logger;
        this.wtsProxy = wtsProxy;

        // Gets the system user name, which is "SYSTEM"
        string globalUserName = localSystemSid.Translate(typeof(NTAccount)).ToString();

        // Removes the workgroup prefix, aka "NT Authority\\SYSTEM".
        DefaultGlobalModeUser = globalUserName.Split(@"\", 2)[1];
        // Splitting with a limit of 2 cuts at the first backslash only, so "NT AUTHORITY\SYSTEM"
        // becomes "SYSTEM".
        logger.LogTrace($"{nameof(WindowsUserUtility)}.ctor() Detected SYSTEM user name as {DefaultGlobalModeUser}");
    }

    /// <inheritdoc/>
    public string GetCurrentUserId()
    {
        string currentUser;
        // Starts at zero so that the finally block frees the WTS buffer only when the query
        // actually returned one.
        nint pStrUser = nint.Zero;
        try
        {
            // Get the WTS session ID of the active console session
            uint sessionID = wtsProxy.GetActiveConsoleSessionId();
            // uint.MaxValue is treated as no usable console session and ends like any other
            // failure: logged, with an empty name returned.
            if (sessionID == uint.MaxValue)
            {
                throw new Exception("Got an invalid session ID from the OS!");
            }
            // Get the name of the active console session
            if (!wtsProxy.QuerySessionInformation(nint.Zero,
                                                  sessionID,
                                                  WTS_INFO_CLASS.WTSUserName,
                                                  out pStrUser,
                                                  out int strLen))
            {
                throw new Exception($"Failed to get session information! Win32 error {Marshal.GetLastPInvokeError()}");
            }

            // strLen is the size WTS reports for the returned buffer; 0 or 1 is treated as no user
            // name and gives an empty string.
            if (strLen > 1)
            {
                currentUser = Marshal.PtrToStringUni(pStrUser);
            }
            else
            {
                currentUser = "";
                logger.LogError($"{nameof(WindowsUserUtility)}.{nameof(GetCurrentUserId)}() Unable to get user name from WTS (strLen = {strLen}). Using default, blank.");
            }

        }
        catch (Exception exception)
        {
            // Every failure ends in an empty string rather than an exception, and the two
            // authorization methods below treat an empty name as an unknown console user.
            currentUser = "";
            logger.LogError($"{nameof(WindowsUserUtility)}.{nameof(GetCurrentUserId)}() Unable to get user name. Using default, blank. Exception: {exception}");
        }
        finally
        {
            if (pStrUser != nint.Zero) // Make sure we don't try and free a nullptr
            {
                // Make to free the WTS memory!
                wtsProxy.FreeMemory(pStrUser);
            }
        }

        return currentUser;
    }

    /// <inheritdoc/>
    public bool IsGlobalModeUser(string username)
    {
        try
        {
            bool result = false;

            // Translate current username
            NTAccount currentUserAccount = new NTAccount(username);
            // Translation throws for an empty name or one with no matching account, and the catch
            // turns that into false. Otherwise a name passes only if its SID equals the
            // LocalSystem SID.
            SecurityIdentifier currentUserSid = (SecurityIdentifier)currentUserAccount.Translate(typeof(SecurityIdentifier));

            // Verify current user is local system
            if (currentUserSid is not null
                && localSystemSid.Equals(currentUserSid))
            {
                logger.LogInformation($"{nameof(WindowsUserUtility)}.{nameof(IsGlobalModeUser)}() Global mode access authorized to LOCAL SYSTEM");
                result = true;
            }

            return result;
        }
        catch (Exception e)
        {
            logger.LogError($"{nameof(WindowsUserUtility)}.{nameof(IsGlobalModeUser)}() Failed to get global mode permissions due to exception {e}. Disallowing global mode.");
            return false;
        }
    }

    public Tuple<string, bool> IsLocalModeUser(string username)
    {
        string localUser = GetCurrentUserId();
        // An empty username or an empty console user denies access, even to SYSTEM. The name match
        // is ordinal and case-sensitive, so "Alice" does not match "alice". Example: console user
        // "alice" and username "alice" give ("alice", true), while username "SYSTEM" with no
        // console user gives ("", false).
        bool localUserError = string.IsNullOrEmpty(username) || string.IsNullOrEmpty(localUser);
        bool isCurrentUser = username == localUser;
        bool isAdmin = IsGlobalModeUser(username);

        bool isAuthorized = !localUserError && (isCurrentUser || isAdmin);

        return new Tuple<string, bool>(localUser, isAuthorized);
    }

    /// <inheritdoc/>
    public bool CommandAllowedForUser(string username)
    {
        string localUser = GetCurrentUserId();
        bool localUserError = string.IsNullOrEmpty(username) || string.IsNullOrEmpty(localUser);
        bool isCurrentUser = username == localUser;
        bool isAdmin = IsGlobalModeUser(username);

        // && binds before ||, so SYSTEM is allowed on its own, while anyone else needs a readable
        // console user equal to their name.
        return isAdmin || !localUserError && isCurrentUser;
    }
}
