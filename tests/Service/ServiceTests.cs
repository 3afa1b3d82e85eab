using System.Collections.Concurrent;
using Intel.Cst.Client;
using Intel.Cst.Core;
using Intel.Cst.Core.Conf;
using Intel.Cst.Tests.CoreSettings;
using Intel.Cst.Tests.IpfCoreLibNative;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

// The service, the pipe tests and the stand-in share one pipe name and one native state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Intel.Cst.Tests.Service;

/// <summary>
/// The service's host as Program builds it, against the platform framework stand-in on the
/// README's example state, with a panel folder at 80 of 100 that the stand-in sets and the service
/// reads. Only the settings folder and logind's state (root is the console user) are moved to temp
/// dirs. One service runs for all tests of the class; a client drives it through ClientBackendLink.
/// </summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    public sealed class Events : IFeatureCallback
    {
        public readonly BlockingCollection<(FeatureType, EventType)> Received = new();
        public void OnSuccess(FeatureType featureType, ResponseType responseType) { }
        public void OnEvent(FeatureType featureType, EventType eventType, object eventPayload) => Received.Add((featureType, eventType));
        public void OnError(FeatureType featureType, Error state) { }
    }

    private readonly string example = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ipf-stub.state.example"));
    private readonly string statePath, panel, logind;
    private IHost host;
    public readonly Events Received = new();
    public ClientBackendLink Link { get; private set; }
    public string ActionLog => Path.Combine(Path.GetDirectoryName(statePath), "ipf-stub.log");
    public string Panel => File.ReadAllText(Path.Combine(panel, "brightness")).Trim();

    public ServiceFixture()
    {
        statePath = IpfStubFiles.UseNew(example);
        panel = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(statePath), "backlight", "panel0")).FullName;
        File.WriteAllText(Path.Combine(panel, "brightness"), "80\n");
        File.WriteAllText(Path.Combine(panel, "max_brightness"), "100\n");
        IpfStubFiles.SetNativeEnvironmentVariable("IPF_STUB_BACKLIGHT", panel, 1);
        Environment.SetEnvironmentVariable("CST_BACKLIGHT_DIRECTORY", Path.GetDirectoryName(panel));
        logind = Directory.CreateTempSubdirectory("cst-logind-").FullName;
        Directory.CreateDirectory(Path.Combine(logind, "seats"));
        Directory.CreateDirectory(Path.Combine(logind, "sessions"));
        File.WriteAllText(Path.Combine(logind, "seats", "seat0"), "ACTIVE=c1\n");
        File.WriteAllText(Path.Combine(logind, "sessions", "c1"), "USER=root\n");
    }

    public async Task InitializeAsync()
    {
        string configDir = Directory.CreateTempSubdirectory("cst-service-").FullName;
        host = Program.CreateHostBuilder([])
            .ConfigureServices(services => services
                .AddSingleton<IConfigDirectoryManager>(new SettingsTests.TempDirectories(configDir))
                .AddSingleton<IUserUtility>(sp => new LinuxUserUtility(sp.GetRequiredService<ILogger<LinuxUserUtility>>(), logind)))
            .Build();
        await host.StartAsync();
        Link = new ClientBackendLink(Received, new ClientBackendLinkOptions(maxRetries: 20));
        // Short dims; a quick return is no misprediction, so every dim waits the same.
        await Link.SetOption(FeatureType.AdaptiveDimming, FeatureProperty.AdaptiveDimmingDisengagedDimWaitTime, 1000, SettingsAccessType.GLOBAL);
        await Link.SetOption(FeatureType.AdaptiveDimming, FeatureProperty.AdaptiveDimmingDimmingInterval, 1000, SettingsAccessType.GLOBAL);
        await Link.SetOption(FeatureType.AdaptiveDimming, FeatureProperty.AdaptiveDimmingMispredictionTimeWindow, 1, SettingsAccessType.GLOBAL);
        // The sensor is known once the stand-in has told the new subscribers the current values.
        Assert.True(await Until(async () => (await Link.GetFeatureCapability(FeatureType.WakeOnApproach)).Capable));
    }

    public async Task DisposeAsync()
    {
        Link.Dispose();
        await host.StopAsync();
        host.Dispose();
    }

    /// <summary>
    /// Clears the action log, then writes the example state with the sensor (111) and HID (156)
    /// presence given.
    /// </summary>
    public void Presence(int sensor, int hid)
    {
        File.WriteAllText(ActionLog, "");
        File.WriteAllText(statePath, example.Replace("111 = 4\n156 = 4", $"111 = {sensor}\n156 = {hid}"));
    }

    public async Task<bool> Logged(string line) => await Until(() => Task.FromResult(File.ReadAllText(ActionLog).Contains(line)));

    /// <summary>
    /// The disengaged user's dim, until the panel reads the dim target 1.
    /// </summary>
    public async Task Dim()
    {
        Presence(3, 2);
        Assert.True(await Until(() => Task.FromResult(Panel == "1")));
    }

    /// <summary>
    /// The user's return, until the restore point is deleted.
    /// </summary>
    public async Task Return()
    {
        Presence(4, 4);
        Assert.True(await Logged("delete-config welnobex /welnobex/RestorePointBrightness"));
    }

    public static async Task<bool> Until(Func<Task<bool>> condition)
    {
        for (int i = 0; i < 300; i++, await Task.Delay(100))
        {
            if (await condition())
            {
                return true;
            }
        }
        return false;
    }
}

public class ServiceTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    [Fact]
    public async Task ClientSetsOptionsAndIsToldOfTheLockWhenPresenceGoesAbsent()
    {
        var link = service.Link;
        FeatureSetting lockSettings = await link.GetOptions(FeatureType.LOCK, SettingsAccessType.GLOBAL);
        Assert.True(((LockFeatures)lockSettings).WALEnabled);
        await link.SetOption(FeatureType.LOCK, FeatureProperty.DimScreen, false, SettingsAccessType.GLOBAL);
        await link.SetOption(FeatureType.LOCK, FeatureProperty.PreDimInterval, 1000, SettingsAccessType.GLOBAL);
        await link.SetOption(FeatureType.LOCK, FeatureProperty.LockAfterDimInterval, 1000, SettingsAccessType.GLOBAL);
        Assert.False(((LockFeatures)await link.GetOptions(FeatureType.LOCK, SettingsAccessType.GLOBAL)).DimScreen);
        while (service.Received.Received.TryTake(out _)) { }

        service.Presence(2, 2);
        try
        {
            // The client is told first; the lock command follows.
            Assert.True(WaitFor(service.Received, EventType.EVENT_WAL));
            Assert.True(await service.Logged("execute-primitive IETM SET_WORKSTATION_LOCK 1"));
        }
        finally
        {
            service.Presence(4, 4);
        }
    }

    [Fact]
    public async Task DisengagedUserIsDimmedAndTheBrightnessIsRestoredOnReturn()
    {
        await service.Dim();
        await service.Return();
        string actions = File.ReadAllText(service.ActionLog);
        Assert.True(actions.IndexOf("execute-primitive IETM SET_DISPLAY_SOFT_BRIGHTNESS 80") is >= 0 and var restore
            && restore < actions.IndexOf("delete-config welnobex /welnobex/RestorePointBrightness"));
        Assert.Equal("80", service.Panel);
    }

    [Fact]
    public async Task WakeOnApproachIsSwitchedOffAndOnThePlatformByDisableAndEnable()
    {
        service.Presence(4, 4);
        service.Link.Disable(FeatureType.WakeOnApproach);
        Assert.True(await service.Logged("execute-primitive IETM SET_WAKE_ON_APPROACH_STATE 0"));
        service.Link.Enable(FeatureType.WakeOnApproach);
        Assert.True(await service.Logged("execute-primitive IETM SET_WAKE_ON_APPROACH_STATE 1"));
    }

    [Fact]
    public async Task AdaptiveDimLowersTheRefreshRateAndTheReturnRaisesIt()
    {
        await service.Link.SetOption(FeatureType.AdaptiveDimming, FeatureProperty.AdaptiveDimmingLowRefreshRateEnabled, true, SettingsAccessType.GLOBAL);
        await service.Dim();
        Assert.True(await service.Logged("execute-primitive IETM SET_USER_BASED_REFRESH_RATE 2"));
        await service.Return();
        Assert.True(await service.Logged("execute-primitive IETM SET_USER_BASED_REFRESH_RATE 1"));
    }

    [Fact]
    public async Task AdaptiveDimPausesTheTouchScanAndTheReturnResumesIt()
    {
        await service.Link.SetOption(FeatureType.AdaptiveDimming, FeatureProperty.AdaptiveDimmingTouchPauseScanEnabled, true, SettingsAccessType.GLOBAL);
        await service.Dim();
        Assert.True(await service.Logged("Platform.Features.TouchPauseScan.PauseTouchScan true"));
        await service.Return();
        Assert.True(await service.Logged("Platform.Features.TouchPauseScan.PauseTouchScan false"));
    }

    [Fact]
    public async Task SensorPresenceStatusIsWhatTheSensorReports()
    {
        service.Presence(4, 4);
        Assert.True(await ServiceFixture.Until(async () => await service.Link.GetHumanPresenceStatus(HumanPresenceStatusType.SENSOR) == HumanPresenceStatus.ENGAGED));
    }

    /// <summary>
    /// Takes events until the one asked for arrives (other notifications may come first).
    /// </summary>
    private static bool WaitFor(ServiceFixture.Events events, EventType wanted)
    {
        while (events.Received.TryTake(out var current, TimeSpan.FromSeconds(30)))
        {
            if (current.Item2 == wanted)
            {
                return true;
            }
        }
        return false;
    }
}
