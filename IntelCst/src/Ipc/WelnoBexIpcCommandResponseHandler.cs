namespace Intel.Cst.Ipc
{
    /// <summary>
    /// Service-side handler of helper service command responses.
    /// </summary>
    interface WelnoBexIpcCommandResponseHandler
    {
    }
}
