/*
 * Pairs a core SDK event type with the parser that turns its IpfData into T. The parser is
 * required, but the event type is taken as given.
 */
using System;
using Intel.Ipf.CoreLib;

namespace Intel.Cst.Core.Util;

internal class IpfCoreEventConfiguration<T>
{
    public EventType CoreSdkEventType { get; private init; }
    public Func<IpfData, T> CoreSdkDataParser { get; private init; }

    public IpfCoreEventConfiguration(EventType coreSdkEventType,
        Func<IpfData, T> coreSdkDataParser)
    {
        CoreSdkEventType = coreSdkEventType;
        CoreSdkDataParser = coreSdkDataParser ?? throw new ArgumentNullException(nameof(coreSdkDataParser));
    }
}
