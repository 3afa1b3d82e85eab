/*
 * Registers an async callback for JSON events at a path, returning an IDisposable handle and
 * accepting an optional shutdown token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using IpfEf = global::Ipf;

namespace Intel.Cst.Core.Util
{
    internal interface IEfEventManager
    {
        IDisposable RegisterEvent(string eventPath, Func<JObject, Task> callback, CancellationToken shutdownToken = default);
    }
}
