/*
 * Declares an audio monitor that starts asynchronously under a cancellation token and stops
 * explicitly.
 */
namespace Intel.Cst.Ipc.HelperService
{
    interface IAudioMonitor
    {
        Task StartMonitor(CancellationToken stoppingToken);
        void StopMonitor();
    }
}
