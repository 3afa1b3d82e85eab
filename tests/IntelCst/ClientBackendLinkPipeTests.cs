/*
 * Starts a server built from the client-app transport, a broker and a request handler that
 * dispatches to a test command table, then drives it with a real ClientBackendLink. One test
 * checks that a feature-capability command reaches its handler with the feature as input and that
 * the reply comes back intact. The other checks that when the version checker refuses every
 * client, the command fails with ExecuteCommandError. Each server is disposed at the end of its
 * test, which frees the fixed pipe name.
 */
using Intel.Cst.Client;
using Intel.Cst.Ipc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Intel.Cst.Tests.IntelCst;

/// <summary>
/// ClientBackendLink over the real user client pipe (IntelCstServicePipe) to a server built from
/// IntelCst's own server classes. The pipe name is fixed, so these tests share one collection.
/// </summary>
[Collection("IntelCstServicePipe")]
public class ClientBackendLinkPipeTests
{
    /// <summary>
    /// Looks up handlers by exact command string. An unregistered command throws
    /// KeyNotFoundException from the dictionary indexer, and registering the same string again
    /// replaces the earlier handler.
    /// </summary>
    private sealed class CommandTable : IExecuteCommandHandler
    {
        private readonly Dictionary<string, Func<string, object, Task<object>>> handlers = new();

        public Task<object> ExecuteCommand(string requestorUsername, string commandString, object inputData)
            => handlers[commandString](requestorUsername, inputData);

        public void RegisterHandler(string commandString, Func<string, object, Task<object>> functionPtr)
            => handlers[commandString] = functionPtr;
    }

    /// <summary>
    /// Gives the same verdict for every client version, which lets a test force the refusal path.
    /// </summary>
    private sealed class VersionChecker(bool compatible) : ISdkVersionChecker
    {
        public bool SdkVersionCompatible(string clientSdkVersion) => compatible;
    }

    /// <summary>
    /// Owns the transport. Disposal stops it before disposing it, so await using frees the pipe for
    /// the next test.
    /// </summary>
    private sealed class Server : IAsyncDisposable
    {
        private readonly ClientAppMessageTransport transport;
        public readonly CommandTable Commands = new();

        public Server(ISdkVersionChecker checker)
        {
            ILoggerFactory loggers = NullLoggerFactory.Instance;
            var translator = new JsonMessageTranslator();
            var broker = new MessageBroker(loggers.CreateLogger<MessageBroker>());
            transport = new ClientAppMessageTransport(loggers.CreateLogger<NamedPipeServerMessageTransport<NamedPipeAppMessageTransport>>(),
                broker, translator, translator, new NamedPipeServerStreamFactory(), checker, new PipeServerFactory(loggers, translator, translator));
            // The request handler's reference is dropped, so only its construction links the
            // broker, the proxy's client transport and Commands.
            _ = new CstIpcRequestHandler(loggers.CreateLogger<CstIpcRequestHandler>(), broker, new ServerMessageProxy(transport, null, null), Commands);
        }

        public Task StartAsync() => transport.StartAsync(CancellationToken.None);

        public async ValueTask DisposeAsync()
        {
            await transport.StopAsync(CancellationToken.None);
            transport.Dispose();
        }
    }

    [Fact]
    public async Task FeatureCapabilityCommandCrossesThePipe()
    {
        // The real SdkVersionChecker is used here, so the client's actual SDK version must pass
        // it.
        await using var server = new Server(new SdkVersionChecker());
        string requestedFeature = null;
        server.Commands.RegisterHandler("get_value FEATURE_CAPABILITY", (user, input) =>
        {
            requestedFeature = input.ToString();
            return Task.FromResult<object>(new FeatureCapability(true, new Dictionary<string, string> { { "HelperServiceActive", "False" } }));
        });
        await server.StartAsync();

        using var link = new ClientBackendLink(null, new ClientBackendLinkOptions(maxRetries: 20));
        FeatureCapability capability = await link.GetFeatureCapability(FeatureType.ADAPTIVEDIMMING);

        // The feature reaches the handler as its enum number in text, not as its name.
        Assert.Equal(((int)FeatureType.ADAPTIVEDIMMING).ToString(), requestedFeature);
        Assert.True(capability.Capable);
        Assert.Equal("False", capability.ExtendedStatus["HelperServiceActive"]);
    }

    [Fact]
    public async Task RefusedSdkVersionFailsTheCommand()
    {
        await using var server = new Server(new VersionChecker(false));
        await server.StartAsync();

        using var link = new ClientBackendLink(null, new ClientBackendLinkOptions(maxRetries: 8));
        // No handler is registered, so the error asserted below has to come from the version
        // refusal and not from the command table.
        var error = await Assert.ThrowsAsync<ErrorException>(() => link.ExecuteCommand("get_value FEATURE_CAPABILITY", FeatureType.LOCK));

        Assert.Equal(ErrorType.ExecuteCommandError, error.ErrorType);
        // The message carries the client's own SdkVersion.Version.
        Assert.Contains("CST client SDK version " + SdkVersion.Version + " is not compatible", error.Message);
    }
}
