using System;
using Newtonsoft.Json.Linq;

namespace Intel.Cst.Core.Util;

/// <summary>
/// A representation of one IPF event across CSTCore: its name, and how to receive it from IPF core
/// and from IPF-EF. Either configuration may be null when the event is not sent that way.
/// </summary>
internal class IpfEventConfiguration<T>
{
    public string EventName { get; private init; }
    public IpfCoreEventConfiguration<T> IpfCoreEventConfiguration { get; private init; }
    public IpfEfEventConfiguration<T> IpfEfEventConfiguration { get; private init; }

    public IpfEventConfiguration(string eventName, IpfCoreEventConfiguration<T> ipfCoreEventConfiguration,
        IpfEfEventConfiguration<T> ipfEfEventConfiguration)
    {
        if (string.IsNullOrWhiteSpace(eventName))
        {
            throw new ArgumentNullException(nameof(eventName));
        }
        EventName = eventName;
        IpfCoreEventConfiguration = ipfCoreEventConfiguration;
        IpfEfEventConfiguration = ipfEfEventConfiguration;
    }
}

/// <summary>
/// Pairs an IPF-EF event path with the parser that turns its JSON payload into T, and the lowest
/// IPF-EF version that sends it.
/// </summary>
internal class IpfEfEventConfiguration<T>
{
    public string EfSdkEventPath { get; private init; }
    public Func<JObject, T> EfSdkDataParser { get; private init; }
    public Version MinimumEfVersion { get; private init; }

    public IpfEfEventConfiguration(string efSdkEventPath, Func<JObject, T> efSdkDataParser, Version minimumEfVersion)
    {
        if (string.IsNullOrWhiteSpace(efSdkEventPath))
        {
            throw new ArgumentNullException(nameof(efSdkEventPath));
        }
        EfSdkEventPath = efSdkEventPath;
        EfSdkDataParser = efSdkDataParser ?? throw new ArgumentNullException(nameof(efSdkDataParser));
        MinimumEfVersion = minimumEfVersion ?? throw new ArgumentNullException(nameof(minimumEfVersion));
    }
}
