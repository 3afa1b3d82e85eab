/*
 * Entry point that builds a generic host, registers the services for the current platform and
 * blocks until the host shuts down. Every service is registered as a singleton, so the audio
 * monitor, the worker and the app monitor share one AudioStreamSession and one
 * AppDirectoryWatcher. The worker starts and stops that watcher, while AppMonitor listens to its
 * events.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Log4Net.AspNetCore;
using Intel.Cst.Ipc.HelperService.Ipc;
using Intel.Cst.WinAudioApi;
using System.Runtime.InteropServices;

namespace Intel.Cst.Ipc.HelperService
{
  public static partial class Program
  {
    private const string LOG_4_NET_CONFIG_RESOURCE = "log4net_hs.config";

    public static void Main(string[] args)
    {
      // RunConsoleAsync runs until the host is stopped, for example by Ctrl+C or SIGTERM.
      // GetResult blocks Main until then and rethrows any startup failure.
      CreateHostBuilder(args).RunConsoleAsync().GetAwaiter().GetResult();
    }

    internal static IHostBuilder CreateHostBuilder(string[] args) =>
      Host.CreateDefaultBuilder(args)
        .ConfigureLogging(ConfigureLogging)
        .ConfigureServices(
          (_, services) =>
          {
            services.AddSingleton(typeof(IHelperServiceFileUtility), typeof(HelperServiceFileUtility));

            // Provide windows or linux service locator and audio monitor
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
              services.AddSingleton(typeof(IHelperServiceRegistryUtility), typeof(HelperServiceRegistryUtility));
              services.AddSingleton(typeof(IHelperServiceApplicationLocator), typeof(HelperServiceApplicationLocatorWindows));
              services.AddSingleton(typeof(IAudioMonitor), typeof(AudioMonitorWindows));
              services.AddSingleton(typeof(IMMDeviceEnumeratorFactory), typeof(MMDeviceEnumeratorFactory));
            }
            else
            {
              services.AddSingleton(typeof(IHelperServiceApplicationLocator), typeof(HelperServiceApplicationLocatorLinux));
              services.AddSingleton(typeof(IAudioMonitor), typeof(AudioMonitorLinux));
            }
            
            services.AddSingleton(typeof(ICommandHandler), typeof(HelperServiceWorker));

            services.AddIpcHelperService();

            services.AddSingleton(typeof(IAppMonitor), typeof(AppMonitor));
            services.AddSingleton(typeof(IAudioStreamSession), typeof(AudioStreamSession));
            services.AddSingleton(typeof(IAppDirectoryWatcher), typeof(AppDirectoryWatcher));
            services.AddHostedService<HelperService>();
          }
      );
    private static ILoggingBuilder SetLoggingLevel(this ILoggingBuilder builder)
    {
      builder.SetMinimumLevel(LogLevel.Information);
      return builder;
    }
  }
}
