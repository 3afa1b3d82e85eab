/*
 * Tests the native Connection against a fresh state file for each test. A session reads the SDK
 * version into its options, a set value reads back, and a registered event stream gets a value
 * once the state file gains a line. Disposal leaves a caller's logger factory usable. A refused
 * connect stops retrying until a later start is accepted.
 */
using Intel.Ipf.CoreLib;
using Intel.Ipf.CoreLib.Native;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Tests.IpfCoreLibNative;

[Collection("ipf-stub")]
public class ConnectionTests
{
    [Fact]
    public async Task SessionGetsTheSdkVersionAndSetGetAndEventPassThroughTheNativeLibrary()
    {
        var statePath = IpfStubFiles.UseNew("sdk_version = 2.2.10000\nBIOMETRIC_PRESENCE_SENSOR_INSTANCE = 0\n");
        var options = new ConnectionOptions { AppName = "tests" };
        await using var connection = new Connection(null, new ConnectionOptionsProvider(options));
        await connection.Start();
        // Start writes SdkVersion into the same options object passed in through the provider.
        Assert.Equal("2.2.10000", options.SdkVersion);

        await connection.Execute("execute-primitive IETM SET_BIOMETRIC_PRESENCE_SENSOR_INSTANCE", IpfData.From(2u), null);
        var (data, code) = await connection.Execute("execute-primitive IETM GET_BIOMETRIC_PRESENCE_SENSOR_INSTANCE", null, IpfData.From(0u));
        // The get sends a uint template and gets back 2u, the value the set before it stored.
        Assert.Equal((ReturnCode.Success, 2u), (code, data.ToBaseType()));

        using var stream = await connection.RegisterForEvents(EventType.SENSOR_USER_PRESENCE_CHANGED, "test");
        File.AppendAllText(statePath, "111 = 1\n");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        Assert.Equal(1u, (await stream.Reader().ReadAsync(timeout.Token)).ToBaseType());
    }

    [Fact]
    public async Task DisposeLeavesTheCallersLoggerFactoryInUse()
    {
        IpfStubFiles.UseNew("connect = 0\n");
        using var loggerFactory = new LoggerFactory();
        var connection = new Connection(loggerFactory, null);
        await connection.Start();

        await connection.DisposeAsync();

        // LoggerFactory throws ObjectDisposedException here if the connection disposed a factory
        // it did not create.
        Assert.NotNull(loggerFactory.CreateLogger<ConnectionTests>());
    }

    [Fact]
    public async Task RefusedConnectStopsRetrying()
    {
        var statePath = IpfStubFiles.UseNew("connect = 1001\n");
        await using var connection = new Connection(null, null);

        // The ten-second bound fails the test if Start keeps retrying after the refusal.
        await connection.Start().WaitAsync(TimeSpan.FromSeconds(10));

        Assert.False(connection.ConnectionAllowed());
        Assert.False(connection.IpfConnectionActive);

        // The refusal holds for the whole process until a later connect is accepted.
        File.WriteAllText(statePath, "connect = 0\n");
        await connection.Start().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(connection.ConnectionAllowed());
    }
}
