/*
 * Signature for reporting a session's user connecting or disconnecting over IPC.
 */
namespace Intel.Cst.Ipc
{
    public delegate void HelperServiceIpcConnectionChange(long sessionID, string username, bool isConnected);
}
