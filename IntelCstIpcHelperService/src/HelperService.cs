/*
 * Hosted background service that runs the startup sequence. It asks the locator for the app path,
 * sends the initial application notification, starts audio monitoring, then waits until the host
 * signals stop. Awaiting the token uses the CancellationToken awaiter defined in System.Threading,
 * so the wait ends with an OperationCanceledException once shutdown begins. The finally block
 * stops audio monitoring on that path.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Ipc.HelperService
{
  internal class HelperService : BackgroundService
  {
    private readonly ILogger<HelperService> logger;
    private readonly IAppMonitor appMonitor;
    private readonly IAudioMonitor audioMonitor;
    private readonly WelnoBexIpcHelperService ipcClient;
    private readonly IHelperServiceApplicationLocator applicationLocator;

    public HelperService(
      ILogger<HelperService> logger,
      IHelperServiceApplicationLocator applicationLocator,
      IAppMonitor appMonitor,
      WelnoBexIpcHelperService ipcClient,
      IAudioMonitor audioMonitor
    )
    {
      this.logger = logger;
      this.applicationLocator = applicationLocator;
      this.appMonitor = appMonitor;
      this.ipcClient = ipcClient;
      this.audioMonitor = audioMonitor;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
      logger.LogTrace($"{nameof(HelperService)}.{nameof(ExecuteAsync)}() started.");

      // Identify installed application(s) before any loops.
      string pathToApplication = applicationLocator.GetSoftwareAppPath();

      // Start the application monitor to detect any installed applications before any loops.
      appMonitor.Init();

      // Monitor for active audio sessions from a predefined process list.
      await audioMonitor.StartMonitor(stoppingToken);

      try
      {
        // Suspends until stoppingToken is cancelled, then throws instead of completing normally.
        await stoppingToken;
      }
      finally
      {
        audioMonitor.StopMonitor();
      }
    }
  }
}
