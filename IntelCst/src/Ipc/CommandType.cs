/*
 * Identifies each helper command; HelperServiceCommandMessage rejects any other value.
 */
namespace Intel.Cst.Ipc
{
    public enum CommandType
    {
        AppInstalled = 1,
        AudioStreamIsActive = 2,
        StopApplicationMonitor = 3
    }
}
