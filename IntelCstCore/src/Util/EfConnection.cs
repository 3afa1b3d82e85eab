using System.Reflection;
using IIpfEfClient = global::Ipf.IIpfEfClient;
using Newtonsoft.Json.Linq;
using Intel.Cst.Core.EventSource;
using Ipf;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using static Ipf.CommonConstants;

namespace Intel.Cst.Core.Util;

/// <inheritdoc cref="IEfConnection"/>
internal class EfConnection: IEfConnection, IHostedService, IDisposable
{
    private readonly ILogger<EfConnection> logger;
    private readonly IIpfEfClient ipf;
    private readonly IEfEventManager eventManager;
    public Version EfVersion { get; private set; }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="loggerFactory">CSTCore's logger factory</param>
    /// <param name="ipfFactory">Factory to load IPF-EF</param>
    public EfConnection(ILoggerFactory loggerFactory, IEfConnectionFactory ipfFactory) {
        this.logger = loggerFactory.CreateLogger<EfConnection>();
        // The SDK is loaded once per instance; SetVersion must follow it because it queries the
        // loaded client.
        this.ipf = ipfFactory.LoadIpfEf();
        // The version is read before the event manager exists, so a throw from SetVersion leaves
        // no event manager to clean up.
        this.SetVersion();
        this.eventManager = new EfEventManager(loggerFactory.CreateLogger<EfEventManager>(), this.ipf);
    }

    /// <inheritdoc cref="IEfConnection.RegisterEvent"/>
    public IDisposable RegisterEvent(string eventPath, Func<JObject, Task> callback, CancellationToken shutdownToken = default) {
        return this.eventManager.RegisterEvent(eventPath, callback, shutdownToken);
    }

    /// <inheritdoc cref="IEfConnection.ExecuteCommand"/>
    public JObject ExecuteCommand(string path, JObject commandObject) {
        return this.ipf.ExecuteCommand(path : path, commandObject: commandObject);
    }

    /// <inheritdoc cref="IEfConnection.GetNode"/>
    public JToken GetNode(string path) {
        return this.ipf.GetNode(path : path);
    }

    /// <inheritdoc cref="IEfConnection.GetValue"/>
    public JToken GetValue(string path) {
        return this.ipf.GetValue(path : path);
    }

    /// <inheritdoc cref="IEfConnection.GetSchema"/>
    public JObject GetSchema(string path, SchemaType schemaType) {
        return this.ipf.GetSchema(path : path, schemaType: schemaType);
    }

    /// <summary>
    /// Reads the IPF-EF SDK version and stores it in <see cref="EfVersion"/>
    /// </summary>
    private void SetVersion()
    {
        // An empty path requests the root properties, which carry body.sdk_version.
        JToken? response = this.ipf.GetProperties("");
        JToken? versionToken = response?.SelectToken("body.sdk_version");
        // A missing version field is fatal for construction, whereas an unparsable one is only
        // logged.
        if (versionToken == null) {
            throw new InvalidOperationException();
        }
        // The parse expects dotted numeric form, e.g. "2.1.3" becomes major 2, minor 1, build 3; a
        // value with fewer than two parts or non-numeric parts throws and lands in the catch.
        string strVersion = versionToken.Value<string>()!;
        try
        {
            this.EfVersion = new System.Version(strVersion);
        }
        catch (Exception e)
        {
            this.logger.LogCritical(e, "{ClassName}.{MethodName}() Unable to parse IPF-EF version {IpfEfVersion}! Exception: {Exception}",
                nameof(EfConnection), nameof(SetVersion), strVersion, e);

            // Any failure in estimating IPF-EF Version will fall back to version 0.0 (existing behavior, no IpfEf wrapper)
            this.EfVersion = new System.Version();
        }
    }


    /// <summary>
    /// Start method for IHostedService (Empty method)
    /// </summary>
    /// <param name="cancellationToken"></param>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shutdown the current connection
    /// </summary>
    /// <param name="cancellationToken"></param>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        this.logger.LogTrace("EfConnection.StopAsync() stopping...");
        // StopAsync and Dispose both dispose the client, so it can be disposed twice during host
        // shutdown.
        this.ipf.Dispose();
        this.logger.LogTrace("EfConnection.StopAsync() IPF-EF SDK unloaded");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Disposable implementation
    /// </summary>
    public void Dispose()
    {
        // The null-conditional covers a constructor that threw before the client was assigned.
        this.ipf?.Dispose();
    }
}
