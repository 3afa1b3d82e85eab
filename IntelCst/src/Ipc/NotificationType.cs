/*
 * Notification kinds; ApplicationChanged and AudioActivityChanged reuse values 1 and 2.
 */
namespace Intel.Cst.Ipc
{
    public enum NotificationType
    {
        NewApplicationInstalled = 1,
        AudioStreamReceived = 2,
        ApplicationChanged = NewApplicationInstalled,
        AudioActivityChanged = AudioStreamReceived
    }
}
