using System;

namespace Intel.Cst.Core.Util;

/// <summary>
/// A subscription to one IPF event; disposing it unsubscribes.
/// </summary>
internal abstract class IpfEventStrategy : IDisposable
{
    public abstract void Dispose();
}
