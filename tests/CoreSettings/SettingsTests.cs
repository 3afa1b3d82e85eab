using System.Runtime.Versioning;
using System.Security.AccessControl;
using Intel.Cst.Client;
using Intel.Cst.Core.Action;
using Intel.Cst.Core.ActionHandler;
using Intel.Cst.Core.Conf;
using Intel.Cst.Core.EventSource;
using Intel.Cst.Core.Feature;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Ipc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Intel.Cst.Tests.CoreSettings;

/// <summary>
/// Settings as AddCstConfigurationManagement registers them on Linux, driven through the
/// set_option/get_options commands with the SDK's payload keys. Only the two seams differ from the
/// service: the settings folder is a temp dir instead of /etc/welnobex.d, and logind's state
/// (seat0's active session belongs to alice) is read from a temp dir instead of /run/systemd.
/// </summary>
[SupportedOSPlatform("linux")]
public class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own unique temp
    /// root.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("cst-settings-").FullName;
    private string ConfigDir => Path.Combine(root, "welnobex.d");
    /// <summary>
    /// For example, "alice" maps to root/welnobex.d/alice_ServiceSettings.json.
    /// </summary>
    private string UserFile(string user) => Path.Combine(ConfigDir, $"{user}_ServiceSettings.json");

    /// <summary>
    /// LinuxConfigDirectoryManager pointed at the temp folder; the install path holds the shipped
    /// ServiceSettings.json (copied to the output folder).
    /// </summary>
    internal sealed class TempDirectories(string configDir) : IConfigDirectoryManager
    {
        /// <summary>
        /// The local and active directories are both the temp folder, so reads and writes land in
        /// one place. Directory creation, permissions and the install path are delegated to this
        /// real Linux manager.
        /// </summary>
        private readonly LinuxConfigDirectoryManager linux = new();
        public string GetLocalServiceConfigurationDirectory() => configDir;
        public string GetActiveConfigurationDirectory() => configDir;
        public void CreateConfigurationDirectory(DirectoryInfo configDirInfo) => linux.CreateConfigurationDirectory(configDirInfo);
        public void AddConfigDirectoryFileSystemSecurity(ref FileSystemSecurity security) => linux.AddConfigDirectoryFileSystemSecurity(ref security);
        public string GetInstallPath() => linux.GetInstallPath();
    }

    /// <summary>
    /// Stub that never raises user-change events; it only signals that a handler has been attached.
    /// </summary>
    private sealed class UserChanges : IEventSource<UserChangeEvent>
    {
        /// <summary>ConfigService registers here right after its command handlers.</summary>
        public readonly TaskCompletionSource Registered = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// TrySetResult, rather than SetResult, keeps a second registration from throwing.
        /// </summary>
        public Task RegisterEventHandler(EventHandler<UserChangeEvent> handler) { Registered.TrySetResult(); return Task.CompletedTask; }
        public Task UnregisterEventHandler(EventHandler<UserChangeEvent> handler) => Task.CompletedTask;
    }

    /// <summary>
    /// Reports success for every action without sending anything.
    /// </summary>
    private sealed class NoAction<T> : IActionHandler<T> where T : IAction
    {
        public ValueTask<bool> SendAction(T actionToTake, CancellationToken stoppingToken = default) => ValueTask.FromResult(true);
    }

    public SettingsTests()
    {
        // Mirrors the /run/systemd layout: seats/seat0 names the active session c2 with UID 1000,
        // and sessions/c2 names that user as alice.
        string logind = Path.Combine(root, "systemd");
        Directory.CreateDirectory(Path.Combine(logind, "seats"));
        Directory.CreateDirectory(Path.Combine(logind, "sessions"));
        File.WriteAllText(Path.Combine(logind, "seats", "seat0"), "IS_SEAT0=1\nACTIVE=c2\nACTIVE_UID=1000\n");
        File.WriteAllText(Path.Combine(logind, "sessions", "c2"), "UID=1000\nUSER=alice\nACTIVE=1\nSEAT=seat0\n");
    }

    /// <summary>
    /// Recursive delete removes the settings folder and the fake logind tree.
    /// </summary>
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// A fresh service: its own ConfigUtility and ConfigHolder, started as the host starts it.
    /// </summary>
    private async Task<ServiceProvider> StartService()
    {
        var userChanges = new UserChanges();
        var services = new ServiceCollection().AddLogging();
        services.AddCstConfigurationManagement();
        // These registrations come after AddCstConfigurationManagement, and Microsoft DI resolves
        // a single service from the last registration, so they replace the defaults.
        services.AddSingleton<IConfigDirectoryManager>(new TempDirectories(ConfigDir));
        services.AddSingleton<IUserUtility>(sp => new LinuxUserUtility(sp.GetRequiredService<ILogger<LinuxUserUtility>>(), Path.Combine(root, "systemd")));
        services.AddSingleton<IEventSource<UserChangeEvent>>(userChanges);
        services.AddSingleton<IActionHandler<SendErrorAction>>(new NoAction<SendErrorAction>());
        services.AddSingleton<IActionHandler<SendEnableDisableSuccessAction>>(new NoAction<SendEnableDisableSuccessAction>());
        var provider = services.BuildServiceProvider();
        // Only ConfigService is started, not any other hosted services. Single throws if there are
        // none or more than one.
        await provider.GetServices<IHostedService>().OfType<ConfigService>().Single().StartAsync(CancellationToken.None);
        // Commands are safe to send once the event handler is registered. WaitAsync throws
        // TimeoutException after 10 seconds if registration never happens.
        await userChanges.Registered.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return provider;
    }

    /// <summary>
    /// Payload keys are the PayloadType enum names, as the SDK sends them.
    /// </summary>
    private static Task<object> SetPreDimInterval(ServiceProvider service, string user, int value, SettingsAccessType mode) =>
        service.GetRequiredService<IExecuteCommandHandler>().ExecuteCommand(user, "set_option", new Dictionary<string, object>
        {
            { PayloadType.FeatureType.ToString(), FeatureType.LOCK },
            { PayloadType.FeatureProperty.ToString(), FeatureProperty.PreDimInterval },
            { PayloadType.PropertyValue.ToString(), value },
            { PayloadType.SettingsAccessType.ToString(), mode },
        });

    /// <summary>
    /// The cast throws if get_options returns anything other than LockFeatures.
    /// </summary>
    private static async Task<LockFeatures> GetLockOptions(ServiceProvider service, string user) =>
        (LockFeatures)await service.GetRequiredService<IExecuteCommandHandler>().ExecuteCommand(user, "get_options", new Dictionary<string, object>
        {
            { PayloadType.FeatureType.ToString(), FeatureType.LOCK },
            { PayloadType.SettingsAccessType.ToString(), SettingsAccessType.LOCAL },
        });

    [Fact]
    public async Task LocalSetByCurrentUser_IsPersistedOwnerOnlyAndReadBackByANewService()
    {
        // Disposing the first provider before the second starts means the value read back must
        // come from the file.
        using (var service = await StartService())
        {
            await SetPreDimInterval(service, "alice", 4321, SettingsAccessType.LOCAL);
        }

        using var restarted = await StartService();
        Assert.Equal(4321, (await GetLockOptions(restarted, "alice")).PreDimInterval);
        // Owner read and write only, which is mode 0600.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(UserFile("alice")));
    }

    [Fact]
    public async Task GlobalSetByRoot_ReachesAnotherUsersFile()
    {
        using var service = await StartService();
        // bob's file starts as a copy of the shipped defaults, so it exists for the global set to
        // rewrite.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "ServiceSettings.json"), UserFile("bob"));

        await SetPreDimInterval(service, "root", 7654, SettingsAccessType.GLOBAL);

        // Reads the JSON path lockFeatures.PreDimInterval straight from disk, bypassing the
        // service.
        Assert.Equal(7654, (int)JObject.Parse(File.ReadAllText(UserFile("bob")))["lockFeatures"]!["PreDimInterval"]!);
    }

    [Fact]
    public async Task SetByUserWhoIsNeitherRootNorCurrent_IsRefused()
    {
        using var service = await StartService();

        // mallory is neither root nor seat0's active user. Any exception type passes, and no
        // settings file may be created for her.
        await Assert.ThrowsAnyAsync<Exception>(() => SetPreDimInterval(service, "mallory", 1000, SettingsAccessType.LOCAL));
        Assert.False(File.Exists(UserFile("mallory")));
    }

    [Fact]
    public async Task HardLinkedSettingsFile_IsReplacedFromDefaults()
    {
        using var service = await StartService();
        string outside = Path.Combine(root, "outside.json");
        File.WriteAllText(outside, "{\"lockFeatures\":{\"PreDimInterval\":1111}}");
        // The hard link gives alice's settings path the same inode as outside.json, so its link
        // count is 2.
        new Mono.Unix.UnixFileInfo(outside).CreateLink(UserFile("alice"));

        // The read must not return the linked 1111. Afterwards the link count is 1, and the
        // outside file's contents are unchanged.
        Assert.NotEqual(1111, (await GetLockOptions(service, "alice")).PreDimInterval);
        Assert.Equal(1, new Mono.Unix.UnixFileInfo(UserFile("alice")).LinkCount);
        Assert.Equal("{\"lockFeatures\":{\"PreDimInterval\":1111}}", File.ReadAllText(outside));
    }

    [Fact]
    public async Task OptionsChangedInPlaceAndSavedBack_ReachTheListener()
    {
        var options = new ConfigProvider<WalkAwayLockFeature.Options>(new ConfigHolder());
        using var listener = options.GetChangeListener();
        // The first message is awaited and discarded, so the next read can only be the result of
        // the save.
        await listener.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        var current = options.GetConfig();
        // The object returned by GetConfig is changed in place and then handed back to SaveConfig.
        current.PreDimInterval = 4321;

        options.SaveConfig(current);

        Assert.Equal(4321, (await listener.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10))).PreDimInterval);
    }
}
