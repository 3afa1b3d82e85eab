using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Versioning;

namespace Intel.Cst.Ipc.HelperService
{
  [SupportedOSPlatform("linux")]
  internal class AudioMonitorLinux : IAudioMonitor
  {
    public AudioMonitorLinux()
    {
    }

    /// <summary>
    /// Audio monitoring is Windows-only here; both calls always throw on Linux.
    /// </summary>
    public Task StartMonitor(CancellationToken stoppingToken)
    {
      throw new PlatformNotSupportedException();
    }

    public void StopMonitor()
    {
      throw new PlatformNotSupportedException();
    }
  }
}
