namespace Intel.Cst.Ipc
{
    /// <summary>
    /// Service-side handler of user client requests.
    /// </summary>
    interface WelnoBexIpcRequestHandler
    {
    }
}
