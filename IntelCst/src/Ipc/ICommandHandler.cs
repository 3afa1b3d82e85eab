/*
 * Local checks and actions that IpcCommandReceiver runs for each CommandType.
 */
namespace Intel.Cst.Ipc
{
    public interface ICommandHandler
    {
        bool ApplicationIsInstalledForCurrentUser(string targetApplication);
        bool AudioStreamIsActiveForCurrentUser();
        void StopApplicationMonitor();
    }
}
