namespace Intel.Cst.Ipc
{
    /// <summary>
    /// Service-side handler of helper service notifications.
    /// </summary>
    interface WelnoBexIpcNotificationHandler
    {
    }
}
