using System.Runtime.Versioning;
using Intel.Cst.Core.Util;

namespace Intel.Cst.Core.Conf;
/// <summary>
/// Linux user rules, the counterparts of WindowsUserUtility's: the current user is the one whose
/// session is active on the console/graphical seat (seat0, as systemd-logind records it), root is
/// the global-mode user, and commands are allowed for root or the current user.
/// </summary>
[SupportedOSPlatform("linux")]
internal class LinuxUserUtility : IUserUtility
{
    private readonly ILogger<LinuxUserUtility> logger;

    /// <summary>
    /// logind's runtime state folder: seats/seat0 names the ACTIVE session, sessions/&lt;id&gt;
    /// holds its USER.
    /// </summary>
    private readonly string logindStateDir;

    public string DefaultGlobalModeUser => "root";

    public LinuxUserUtility(ILogger<LinuxUserUtility> logger, string logindStateDir = "/run/systemd")
    {
        this.logger = logger;
        this.logindStateDir = logindStateDir;
    }

    /// <inheritdoc/>
    public string GetCurrentUserId()
    {
        try
        {
            // No seat or no active session (e.g. at the login screen) gives an empty name, as on
            // Windows.
            string seat = Path.Combine(logindStateDir, "seats", "seat0");
            string session = File.Exists(seat) ? ReadStateValue(seat, "ACTIVE") : null;
            return string.IsNullOrEmpty(session) ? "" : ReadStateValue(Path.Combine(logindStateDir, "sessions", session), "USER") ?? "";
        }
        catch (Exception exception)
        {
            // Every failure returns an empty string rather than throwing; callers treat empty as
            // an error.
            logger.LogError($"{nameof(LinuxUserUtility)}.{nameof(GetCurrentUserId)}() Unable to get user name. Using default, blank. Exception: {exception}");
            return "";
        }
    }

    /// <summary>
    /// Reads one KEY=value line of a logind state file; null when the key is absent.
    /// </summary>
    private static string? ReadStateValue(string file, string key)
    {
        return File.ReadLines(file).Where(line => line.StartsWith(key + "=")).Select(line => line.Substring(key.Length + 1)).FirstOrDefault();
    }

    /// <inheritdoc/>
    public bool IsGlobalModeUser(string username)
    {
        return username == DefaultGlobalModeUser;
    }

    /// <summary>
    /// Item1 is the console user name and Item2 the authorization result.
    /// </summary>
    public Tuple<string, bool> IsLocalModeUser(string username)
    {
        string localUser = GetCurrentUserId();
        bool localUserError = string.IsNullOrEmpty(username) || string.IsNullOrEmpty(localUser);
        bool isCurrentUser = username == localUser;
        bool isAdmin = IsGlobalModeUser(username);

        // As on Windows, root still fails when no console user can be read.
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

        // Root is allowed even when the console user is unknown.
        return isAdmin || !localUserError && isCurrentUser;
    }
}
