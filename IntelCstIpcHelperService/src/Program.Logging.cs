using System.Reflection;
using log4net;
using log4net.Config;

namespace Intel.Cst.Ipc.HelperService
{
  public static partial class Program
  {
    /// <summary>
    /// Replaces the default providers with log4net, configured from the embedded
    /// LOG_4_NET_CONFIG_RESOURCE (console and file).
    /// </summary>
    private static void ConfigureLogging(HostBuilderContext context, ILoggingBuilder builder)
    {
      Assembly assembly = typeof(Program).Assembly;
      using (Stream config = assembly.GetManifestResourceStream(LOG_4_NET_CONFIG_RESOURCE))
      {
        XmlConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly() ?? assembly), config);
      }
      builder.ClearProviders();
      builder.AddLog4Net(new Log4NetProviderOptions { ExternalConfigurationSetup = true });
      builder.SetLoggingLevel();
    }
  }
}
