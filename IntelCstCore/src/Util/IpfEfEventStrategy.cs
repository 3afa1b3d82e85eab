using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Intel.Cst.Core.Util;

/// <summary>
/// Subscribes to one IPF-EF event, parses each JSON payload into T and passes it to the handler;
/// Dispose unsubscribes at most once.
/// </summary>
internal class IpfEfEventStrategy<T> : IpfEventStrategy
{
    private readonly ILogger<IpfEfEventStrategy<T>> logger;
    private readonly IpfEfEventConfiguration<T> eventConfiguration;
    private readonly Func<T, Task> eventHandler;
    private readonly IDisposable registration;
    private readonly InterlockedBoolean disposed = new InterlockedBoolean();

    public IpfEfEventStrategy(ILoggerFactory loggerFactory, IpfEfEventConfiguration<T> eventConfiguration,
        IEfConnection efConnection, Func<T, Task> handler)
    {
        logger = loggerFactory.CreateLogger<IpfEfEventStrategy<T>>();
        this.eventConfiguration = eventConfiguration;
        eventHandler = handler ?? throw new ArgumentNullException(nameof(handler));
        registration = efConnection.RegisterEvent(eventConfiguration.EfSdkEventPath, EventCallback);
    }

    private async Task EventCallback(JObject eventData)
    {
        try
        {
            await eventHandler(eventConfiguration.EfSdkDataParser(eventData));
        }
        catch (Exception ex)
        {
            // Logged and swallowed so one bad event does not end delivery of later ones.
            logger.LogError(ex, "{ClassName}.{MethodName}() received a bad IPF-EF event for {EventPath}: {EventData}, {Exception}",
                nameof(IpfEfEventStrategy<T>), nameof(EventCallback), eventConfiguration.EfSdkEventPath, eventData, ex);
        }
    }

    public override void Dispose()
    {
        if (disposed.Set(true))
        {
            registration.Dispose();
            logger.LogTrace("{ClassName}.{MethodName}() Unsubscribed from IPF-EF event {EventPath}",
                nameof(IpfEfEventStrategy<T>), nameof(Dispose), eventConfiguration.EfSdkEventPath);
        }
    }
}
