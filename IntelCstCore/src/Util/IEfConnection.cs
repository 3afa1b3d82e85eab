/*
 * Wraps a JSON-based connection: commands take and return JObject, while nodes, values and schemas
 * are read by path. Events are registered by path with an async JObject callback, and EfVersion
 * reports the connected version.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using IpfEf = global::Ipf;

namespace Intel.Cst.Core.Util
{
    internal interface IEfConnection
    {
        IDisposable RegisterEvent(string eventPath, Func<JObject, Task> callback, CancellationToken shutdownToken = default);
        JObject ExecuteCommand(string path, JObject commandObject);
        JToken GetNode(string path);
        JToken GetValue(string path);
        JObject GetSchema(string path, IpfEf.SchemaType schemaType);
        Version EfVersion { get; }
    }
}
