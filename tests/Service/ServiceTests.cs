using System.Collections.Concurrent;
using Intel.Cst.Client;
using Intel.Cst.Core;
using Intel.Cst.Core.Conf;
using Intel.Cst.Tests.CoreSettings;
using Intel.Cst.Tests.IpfCoreLibNative;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// The service, the pipe tests and the stand-in share one pipe name and one native state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Intel.Cst.Tests.Service;

/// <summary>
/// The service's host as Program builds it, against the platform framework stand-in, driven by a
/// client through ClientBackendLink. Only the settings folder is moved to a temp dir. The tests
/// run as root with no logged-in console user, so the client uses the global settings.
/// </summary>
public class ServiceTests
{
    private sealed class Events : IFeatureCallback
    {
        public readonly BlockingCollection<(FeatureType, EventType)> Received = new();
        public void OnSuccess(FeatureType featureType, ResponseType responseType) { }
        public void OnEvent(FeatureType featureType, EventType eventType, object eventPayload) => Received.Add((featureType, eventType));
        public void OnError(FeatureType featureType, Error state) { }
    }

    [Fact]
    public async Task ClientSetsOptionsAndIsToldOfTheLockWhenPresenceGoesAbsent()
    {
        string statePath = IpfStubFiles.UseNew("sdk_version = 2.2.10000\nIS_EXTERNAL_MONITOR_CONNECTED = 0\nBIOMETRIC_PRESENCE_SENSOR_INSTANCE = 1\n142 = 1\n111 = 4\n156 = 4\n");
        string configDir = Directory.CreateTempSubdirectory("cst-service-").FullName;
        using IHost host = Program.CreateHostBuilder([])
            .ConfigureServices(services => services.AddSingleton<IConfigDirectoryManager>(new SettingsTests.TempDirectories(configDir)))
            .Build();
        await host.StartAsync();
        try
        {
            var events = new Events();
            using var link = new ClientBackendLink(events, new ClientBackendLinkOptions(maxRetries: 20));

            FeatureSetting lockSettings = await link.GetOptions(FeatureType.LOCK, SettingsAccessType.GLOBAL);
            Assert.True(((LockFeatures)lockSettings).WALEnabled);
            await link.SetOption(FeatureType.LOCK, FeatureProperty.DimScreen, false, SettingsAccessType.GLOBAL);
            await link.SetOption(FeatureType.LOCK, FeatureProperty.PreDimInterval, 1000, SettingsAccessType.GLOBAL);
            await link.SetOption(FeatureType.LOCK, FeatureProperty.LockAfterDimInterval, 1000, SettingsAccessType.GLOBAL);
            Assert.False(((LockFeatures)await link.GetOptions(FeatureType.LOCK, SettingsAccessType.GLOBAL)).DimScreen);

            File.WriteAllText(statePath, "sdk_version = 2.2.10000\nIS_EXTERNAL_MONITOR_CONNECTED = 0\nBIOMETRIC_PRESENCE_SENSOR_INSTANCE = 1\n142 = 1\n111 = 2\n156 = 2\n");

            Assert.True(events.Received.TryTake(out var walkAway, TimeSpan.FromSeconds(30)) && WaitFor(events, walkAway, EventType.EVENT_WAL));
            // The client is told first; the lock command follows.
            string actions = Path.Combine(Path.GetDirectoryName(statePath), "ipf-stub.log");
            for (int i = 0; i < 50 && !File.ReadAllText(actions).Contains("SET_WORKSTATION_LOCK 1"); i++)
            {
                await Task.Delay(100);
            }
            Assert.Contains("execute-primitive IETM SET_WORKSTATION_LOCK 1", File.ReadAllText(actions));
        }
        finally
        {
            await host.StopAsync();
        }
    }

    /// <summary>
    /// Takes events until the one asked for arrives (other notifications may come first).
    /// </summary>
    private static bool WaitFor(Events events, (FeatureType, EventType) first, EventType wanted)
    {
        for (var current = first; ; )
        {
            if (current.Item2 == wanted)
            {
                return true;
            }
            if (!events.Received.TryTake(out current, TimeSpan.FromSeconds(30)))
            {
                return false;
            }
        }
    }
}
