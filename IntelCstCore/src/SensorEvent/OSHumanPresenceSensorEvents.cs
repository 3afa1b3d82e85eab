/*
 * Enumerates session change reasons and the OS presence and engagement levels.
 */
namespace Intel.Cst.Core.SensorEvent
{
    public enum SessionStateChangeReason : uint
    {
        /// <summary>
        /// Values 0x1 through 0x9 follow the Windows session-change notification codes, so they
        /// must not be renumbered.
        /// </summary>
        ConsoleConnect = 0x1,
        ConsoleDisconnect = 0x2,
        RemoteConnect = 0x3,
        RemoteDisconnect = 0x4,
        SessionLogon = 0x5,
        SessionLogoff = 0x6,
        SessionLock = 0x7,
        SessionUnlock = 0x8,
        SessionRemoteControl = 0x9,
        NoSessionChange = 999
    }

    public enum OsPresenceLevel
    {
        Invalid,
        NotPresent,
        Present
    }

    public enum OsEngagementLevel
    {
        Invalid,
        Unengaged,
        Engaged
    }
}
