/*
 * Starts the service by building a generic host, sending its logging through log4net configured
 * from an embedded resource, and filling the dependency container with every component the service
 * runs. Many classes that play several roles are registered once under their concrete type. Each
 * interface or hosted-service entry for them is a factory that resolves that one instance, so all
 * roles share one object. Registration order matters because the host starts hosted services in
 * the order they were added. The connection utility therefore starts ahead of the hosted services
 * added by the helper methods, and the IPC request, notification and command-response handlers
 * start last.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Intel.Cst.Core.Action;
using Intel.Cst.Core.ActionHandler;
using Intel.Cst.Core.Capabilities.Feature;
using Intel.Cst.Core.Capabilities.Static;
using Intel.Cst.Core.Conf;
using Intel.Cst.Core.EventSource;
using Intel.Cst.Core.EventSource.Composite;
using Intel.Cst.Core.EventSource.Ipf;
using Intel.Cst.Core.EventSource.NonIpf;
using Intel.Cst.Core.Feature;
using Intel.Cst.Core.Feature.Components;
using Intel.Cst.Core.Feature.Components.AdaptiveRefreshRate;
using Intel.Cst.Core.Feature.Components.TouchPauseScan;
using Intel.Cst.Core.IpcEventRouter;
using Intel.Cst.Core.IpcHandler;
using Intel.Cst.Core.Query;
using Intel.Cst.Core.QueryHandler;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Intel.Cst.Ipc;
using Intel.Ipf.CoreLib;
using Intel.Ipf.CoreLib.Native;
using log4net;
using log4net.Config;
using Microsoft.Extensions.Logging.Log4Net.AspNetCore;

namespace Intel.Cst.Core;

/// <summary>
/// The service's start: builds the host that joins the IPF connections, event sources, features,
/// settings and the IPC server.
/// </summary>
public static class Program
{
    /// <summary>
    /// The name is passed to GetManifestResourceStream, so it must match the embedded resource's
    /// manifest name exactly, including case.
    /// </summary>
    private const string LOG_4_NET_CONFIG_RESOURCE = "log4net.config";

    public static void Main(string[] args)
    {
        // RunConsoleAsync starts every hosted service and completes only after a Ctrl+C or
        // termination signal has stopped the host. GetResult blocks Main until then and rethrows a
        // failure as its own exception rather than as an AggregateException.
        CreateHostBuilder(args).RunConsoleAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// The service's version, as built into this assembly.
    /// </summary>
    public static string GetCstVersion()
    {
        // Falls back to an empty string when the assembly carries no version; the value is also
        // sent as the IPF connection's AppVersion.
        return typeof(Program).Assembly.GetName().Version?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// The default builder adds its own configuration sources and logging providers;
    /// ConfigureLogging then replaces those providers, and the host context is ignored when
    /// services are configured.
    /// </summary>
    internal static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .ConfigureLogging(ConfigureLogging)
            .ConfigureServices((_, services) => ConfigureServices(services));

    private static void ConfigureLogging(HostBuilderContext context, ILoggingBuilder builder)
    {
        Assembly assembly = typeof(Program).Assembly;
        // The stream is disposed as soon as log4net has read it, and log4net is configured before
        // any ILogger provider is added.
        using (Stream config = assembly.GetManifestResourceStream(LOG_4_NET_CONFIG_RESOURCE))
        {
            // GetEntryAssembly can return null when the process was not started from a managed
            // entry point, so this assembly's repository is used instead.
            XmlConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly() ?? assembly), config);
        }
        // Removes the providers the default builder added, so messages reach only log4net.
        builder.ClearProviders();
        // ExternalConfigurationSetup tells the provider that log4net was already configured above,
        // so it does not load a configuration file of its own.
        builder.AddLog4Net(new Log4NetProviderOptions { ExternalConfigurationSetup = true });
        // Debug and Trace messages are dropped here before log4net sees them, whatever levels its
        // own configuration allows.
        builder.SetMinimumLevel(LogLevel.Information);
    }

    internal static void ConfigureServices(IServiceCollection services)
    {
        // Settings
        services.AddCstConfigurationManagement();
        services.AddConf<AppOptions>();
        services.AddConf<WalkAwayLockFeature.Options>();
        services.AddConf<WakeOnApproachFeature.Options>();
        services.AddConf<AdaptiveDimmingFeature.Options>();
        services.AddConf<AdaptiveRefreshRateFeature.Options>();
        services.AddConf<TouchPauseScanFeature.Options>();
        services.AddConf<NoLockOnPresenceFeature.Options>();
        services.AddConf<OnlookerDetectionFeature.Options>();

        // IPF
        services.AddSingleton<IConnectionOptionsProvider>(new ConnectionOptionsProvider(new ConnectionOptions
        {
            Revision = ConnectionOptions.IPF_SESSIONINFO_REVISION_V1,
            AppName = "IntelCstService",
            AppVersion = GetCstVersion(),
        }));
        // One Connection singleton backs both IConnection and IConnectionMonitor. The two factory
        // registrations below resolve that instance, whereas a plain interface-to-type mapping
        // would construct a separate one for each.
        services.AddSingleton<Connection>();
        services.AddSingleton<IConnection>(sp => sp.GetRequiredService<Connection>());
        services.AddSingleton<IConnectionMonitor>(sp => sp.GetRequiredService<Connection>());
        services.AddSingleton<ConnectionUtility>();
        services.AddSingleton<IConnectionUtility>(sp => sp.GetRequiredService<ConnectionUtility>());
        // Registered ahead of every hosted service added by the helper methods below, so it starts
        // before them.
        services.AddHostedService(sp =>
        {
            // The static capability sources learn of the IPF connection from their constructors,
            // so they are made before the connection starts.
            sp.GetRequiredService<IEventSource<HardwareCapabilityAvailableEvent<PanelCapabilities>>>();
            // The results are discarded, since only the sources' construction matters here.
            // AddHostedService registers a singleton, so this factory runs once.
            sp.GetRequiredService<IEventSource<HardwareCapabilityAvailableEvent<SensorCapabilities>>>();
            // The host starts and stops the same ConnectionUtility instance that
            // IConnectionUtility resolves to.
            return sp.GetRequiredService<ConnectionUtility>();
        });
        services.AddIpfEf();
        services.AddSingleton<IIpfCommandStrategyFactory, IpfEfCommandStrategyFactory>();
        services.AddSingleton<IIpfEventStrategyFactory, IpfEventStrategyFactory>();

        // Time, brightness, sensor and panel helpers, static capabilities
        services.AddSingleton<IClock, Clock>();
        services.AddSingleton<IClockDelayFactory, ClockDelayFactory>();
        services.AddSingleton<IClockTimerFactory, ClockTimerFactory>();
        services.AddSingleton<IBrightnessController, BrightnessController>();
        services.AddSingleton<IBrightnessVerifier, BrightnessVerifier>();
        services.AddSingleton<ISensorHelper, SensorHelper>();
        services.AddSingleton<IPanelHelper, PanelHelper>();
        services.AddSingleton<IStaticCapabilitiesBuilder<PanelCapabilities>, PanelCapabilitiesBuilder>();
        services.AddSingleton<IStaticCapabilitiesBuilder<SensorCapabilities>, SensorCapabilitiesBuilder>();

        // Any hosted service these helpers add is started in the order of these calls, so the IPC
        // server's hosted services come after those of event sources, handlers and features.
        AddEventSources(services);
        AddActionAndQueryHandlers(services);
        AddFeatures(services);
        AddIpcServer(services);
    }

    private static void AddEventSources(IServiceCollection services)
    {
        // These two static capability sources are the ones the connection's hosted-service factory
        // resolves before the connection starts.
        services.RegisterEventSource<StaticCapabilityAvailableEventSource<PanelCapabilities>, HardwareCapabilityAvailableEvent<PanelCapabilities>>();
        services.RegisterEventSource<StaticCapabilityAvailableEventSource<SensorCapabilities>, HardwareCapabilityAvailableEvent<SensorCapabilities>>();

        // IPF sources
        services.RegisterEventSource<WakeOnApproachEventSource, WakeOnApproachEvent>();
        services.RegisterEventSource<HidPresenceEventSource, HidPresenceEvent>();
        services.RegisterEventSource<BiometricSensorStatusEventSource, BiometricPresenceSensorStatusChangeEvent>();
        services.RegisterEventSource<ProximityChangeEventSource, ProximityChangeEvent>();
        services.RegisterEventSource<OsSensingActiveEventSource, OsSensingActiveEvent>();
        services.RegisterEventSource<OsPowerSourceChangeEventSource, OsPowerSourceChangeEvent>();
        services.RegisterEventSource<ScreenStateChangeEventSource, ScreenStateEvent>();
        services.RegisterOptionalEventSource<BiometricPresenceSensorChangeEventSource, BiometricPresenceSensorChangeEvent>();
        services.RegisterEventSource<OsSensingUserPresenceEventSource, OsSensingUserPresenceEvent>();
        services.RegisterEventSource<SensorUserPresenceEventSource, SensorUserPresenceEvent>();
        services.RegisterEventSource<OnlookerSensorChangeEventSource, OnlookerSensorChangeEvent>();
        services.RegisterEventSource<OnlookerFacesChangeEventSource, OnlookerFacesChangeEvent>();
        services.RegisterEventSource<DisplayRequiredEventSource, DisplayRequiredEvent>();
        services.RegisterEventSource<BatteryPercentageEventSource, BatteryPercentageEvent>();
        services.RegisterEventSource<SessionStateChangeEventSource, SessionStateChangeEvent>();

        // Sources outside IPF
        services.RegisterEventSource<IpfHelperFailureEventSource, IpfHelperFailureEvent>();
        services.RegisterEventSource<UserNameFailureEventSource, UserNameFailureEvent>();
        services.RegisterEventSource<AudioStreamEventSource, AudioStreamEvent>();
        services.RegisterEventSource<NonRecoverableErrorEventSource, NonRecoverableErrorEvent>();
        // Forwards the trigger interface to the concrete source resolved from the container rather
        // than constructing a second NonRecoverableErrorEventSource.
        services.AddSingleton<INonRecoverableErrorEventTrigger>(sp => sp.GetRequiredService<NonRecoverableErrorEventSource>());
        // One BrightnessActionEventSource instance is the source of dim-complete events, the
        // source of restore requests and the brightness event reporter; separate mappings would
        // give each role its own unconnected object.
        services.AddSingleton<BrightnessActionEventSource>();
        services.AddSingleton<IEventSource<DimCompleteEvent>>(sp => sp.GetRequiredService<BrightnessActionEventSource>());
        services.AddSingleton<IEventSource<BrightnessRestoreEvent>>(sp => sp.GetRequiredService<BrightnessActionEventSource>());
        services.AddSingleton<IBrightnessEventReporter>(sp => sp.GetRequiredService<BrightnessActionEventSource>());
        services.RegisterEventSource<BrightnessRestoreEventSource, BrightnessRestoreCompleteEvent>();
        // The restore reporter is the same object as the restore-complete event source registered
        // just above.
        services.AddSingleton<IBrightnessRestoreEventReporter>(sp => sp.GetRequiredService<BrightnessRestoreEventSource>());

        // Composite sources
        services.RegisterHostedEventSource<UserChangeEventSource, UserChangeEvent>();
        services.RegisterEventSource<RemoteConnectionChangeEventSource, RemoteConnectionChangeEvent>();
        services.RegisterEventSource<ConnectedStandbyEventSource, ConnectedStandbyEvent>();
        services.RegisterEventSource<PolicyPresenceEventSource, PolicyPresenceEvent>();
        services.AddSingleton<IPolicyPresenceAggregator>(sp => sp.GetRequiredService<PolicyPresenceEventSource>());
        services.AddSingleton<RawExternalMonitorEventSource>();
        // ActivatorUtilities passes the raw monitor source as an explicit constructor argument and
        // takes the other parameters from the container. Because the raw source is a singleton,
        // one instance is shared.
        services.AddSingleton(sp => ActivatorUtilities.CreateInstance<ExternalMonitorEventSource>(sp, sp.GetRequiredService<RawExternalMonitorEventSource>()));
        services.AddSingleton<IEventSource<ExternalMonitorEvent>>(sp => sp.GetRequiredService<ExternalMonitorEventSource>());
        services.RegisterEventSource<SensorCorrelationEventSource, SensorCorrelationEvent>();
        services.RegisterEventSource<SessionLockEventSource, SessionLockEvent>();
        services.RegisterEventSource<FaceIdCapabilityChangedEventSource, FaceIdCapabilityChangedEvent>();
        services.RegisterEventSource<CallEventSource, CallEvent>();
        services.RegisterHostedEventSource<EnableDisableEventSource, EnableDisableChangeEvent>();
        services.RegisterEventSource<SessionActiveEventSource, SessionActiveEvent>();
        services.RegisterOptionalEventSource<HumanPresenceEventSource, HumanPresenceEvent>();
    }

    private static void AddActionAndQueryHandlers(IServiceCollection services)
    {
        services.AddSingleton<IActionHandler<WriteExternalStoreVariableAction>, DataVaultWriteActionHandler>();
        services.AddSingleton<IActionHandler<ClearExternalStoreVariableAction>, DataVaultClearActionHandler>();
        services.AddSingleton<IActionHandler<DisplayOffAction>, DisplayOffActionHandler>();
        services.AddSingleton<IActionHandler<WorkstationLockAction>, WorkstationLockActionHandler>();
        services.AddSingleton<IActionHandler<WakeOnApproachAction>, WakeOnApproachActionHandler>();
        services.AddSingleton<IActionHandler<SetHidActiveDelayAction>, HidActiveDelayActionHandler>();
        services.AddSingleton<IActionHandler<SetRefreshRateAction>, RefreshRateActionHandler>();
        services.AddSingleton<IActionHandler<TouchPauseScanAction>, TouchPauseScanActionHandler>();
        services.AddSingleton<IActionHandler<SetBiometricPresenceSensorAction>, BiometricPresenceSensorChangeActionHandler>();
        // One OsAutoLockActionHandler both handles SetOsAutoLockAction and runs as a hosted
        // service.
        services.AddSingleton<OsAutoLockActionHandler>();
        services.AddSingleton<IActionHandler<SetOsAutoLockAction>>(sp => sp.GetRequiredService<OsAutoLockActionHandler>());
        services.AddHostedService(sp => sp.GetRequiredService<OsAutoLockActionHandler>());
        // One BrightnessActionHandler handles restore actions and cancellable dim actions and is
        // also hosted, so restores and running dims reach the same object.
        services.AddSingleton<BrightnessActionHandler>();
        services.AddSingleton<IActionHandler<RestoreBrightnessAction>>(sp => sp.GetRequiredService<BrightnessActionHandler>());
        services.AddSingleton<ICancellableActionHandler<DimAction>>(sp => sp.GetRequiredService<BrightnessActionHandler>());
        services.AddHostedService(sp => sp.GetRequiredService<BrightnessActionHandler>());
        // One NotifyClientActionHandler handles three action types (subscribed-event sends, errors
        // and enable/disable successes) and is hosted as well.
        services.AddSingleton<NotifyClientActionHandler>();
        services.AddSingleton<IActionHandler<SendSubscribedEventAction>>(sp => sp.GetRequiredService<NotifyClientActionHandler>());
        services.AddSingleton<IActionHandler<SendErrorAction>>(sp => sp.GetRequiredService<NotifyClientActionHandler>());
        services.AddSingleton<IActionHandler<SendEnableDisableSuccessAction>>(sp => sp.GetRequiredService<NotifyClientActionHandler>());
        services.AddHostedService(sp => sp.GetRequiredService<NotifyClientActionHandler>());

        services.AddSingleton<IDataQueryHandler<BiometricPresenceSensorTypeQuery, BiometricPresenceSensor>, BiometricPresenceSensorTypeQueryHandler>();
        services.AddSingleton<IDataQueryHandler<ExternalStoreQuery, object>, DataVaultReadQueryHandler>();
        services.AddSingleton<IDataQueryHandler<LastHidInputTimeQuery, uint>, LastHidInputTimeQueryHandler>();
        services.AddSingleton<IDataQueryHandler<TouchPauseScanStatusQuery, TouchPauseScanState>, TouchPauseScanStatusQueryHandler>();
        // The platform is chosen once, at registration. Windows gets
        // DisplayBrightnessQueryHandler, and every other OS gets the Linux handler, whose
        // backlight reader turns brightness 300 of max_brightness 1200 into 300 × 100 / 1200 = 25.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            AddHostedSingleton<IDataQueryHandler<DisplayBrightnessQuery, int>, DisplayBrightnessQueryHandler>(services);
        }
        else
        {
            AddHostedSingleton<IDataQueryHandler<DisplayBrightnessQuery, int>, DisplayBrightnessQueryHandlerLinux>(services);
        }
    }

    private static void AddFeatures(IServiceCollection services)
    {
        services.AddSingleton<IFeatureNotificationTrackerFactory, FeatureNotificationTrackerFactory>();
        services.AddSingleton<IWalkAwayLockActor, WalkAwayLockActor>();
        services.AddSingleton<IWakeOnApproachActor, WakeOnApproachActor>();
        services.AddSingleton<IAdaptiveDimmingActor, AdaptiveDimmingActor>();
        services.AddSingleton<IAdaptiveRefreshRateActor, AdaptiveRefreshRateActor>();
        services.AddSingleton<ITouchPauseScanActor, TouchPauseScanActor>();
        services.AddSingleton<IOnlookerDetectionActor, OnlookerDetectionActor>();
        // Unlike the other actors, the no-lock-on-presence actor is also started by the host,
        // through the same instance its interface resolves to.
        AddHostedSingleton<INoLockOnPresenceActor, NoLockOnPresenceActor>(services);

        // Each call adds one more IObservable<IFeatureState> registration. Resolving them as a
        // collection yields the features in this order, and resolving a single one yields the last
        // registered.
        AddFeature<WalkAwayLockFeature>(services);
        AddFeature<WakeOnApproachFeature>(services);
        AddFeature<AdaptiveDimmingFeature>(services);
        // Both capability tracker interfaces resolve to the AdaptiveDimmingFeature singleton
        // rather than to a separate tracker object.
        services.AddSingleton<IAdaptiveRefreshCapabilityTracker>(sp => sp.GetRequiredService<AdaptiveDimmingFeature>());
        services.AddSingleton<ITouchPauseScanCapabilityTracker>(sp => sp.GetRequiredService<AdaptiveDimmingFeature>());
        AddFeature<AdaptiveRefreshRateFeature>(services);
        AddFeature<TouchPauseScanFeature>(services);
        AddFeature<NoLockOnPresenceFeature>(services);
        AddFeature<OnlookerDetectionFeature>(services);

        // Registered after every feature, so the host starts these three once the features have
        // been started.
        services.AddHostedService<FeatureCapabilityAggregator>();
        services.AddHostedService<HumanPresenceStatusClientView>();
        services.AddHostedService<NotifyClientUtility>();
    }

    private static void AddIpcServer(IServiceCollection services)
    {
        // One JsonMessageTranslator instance is both the serializer and the deserializer.
        services.AddSingleton<JsonMessageTranslator>();
        services.AddSingleton<IMessageSerializer>(sp => sp.GetRequiredService<JsonMessageTranslator>());
        services.AddSingleton<IMessageDeserializer>(sp => sp.GetRequiredService<JsonMessageTranslator>());
        services.AddSingleton<IMessageBroker, MessageBroker>();
        services.AddSingleton<INamedPipeServerStreamFactory, NamedPipeServerStreamFactory>();
        services.AddSingleton<IPipeServerFactory, PipeServerFactory>();
        services.AddSingleton<ISdkVersionChecker, SdkVersionChecker>();
        services.AddSingleton<IIpcRegistry, IpcRegistry>();
        // Each message transport is one instance, reachable through its transport interface and
        // started by the host.
        AddHostedSingleton<IServerMessageTransport<NamedPipeAppMessageTransport>, ClientAppMessageTransport>(services);
        AddHostedSingleton<IServerMessageTransport<NamedPipeHelperServiceMessageTransport>, HelperServiceMessageTransport>(services);
        AddHostedSingleton<IServerMessageTransport<DebugServiceMessageTransport>, DebugServiceMessageTransport>(services);
        services.AddSingleton<IServerMessageProxy, ServerMessageProxy>();
        // Code that asks for the base server or caller type receives the CST implementation.
        services.AddSingleton<WelnoBexIpcServer, CstIpcServer>();
        services.AddSingleton<WelnoBexServerIpcCaller, CstServerIpcCaller>();
        // Registered as a singleton, so handlers added through RegisterHandler stay in its one map
        // for every later notification.
        services.AddSingleton<IProcessNotificationHandler, ProcessNotificationHandler>();
        // The connection-change callback is a delegate that only logs. It uses a logger whose
        // category is HelperServiceCallbackManager and passes the session id, user name and
        // connected flag as structured values.
        services.AddSingleton<HelperServiceIpcConnectionChange>(sp =>
        {
            var logger = sp.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(HelperServiceCallbackManager));
            return (sessionId, username, isConnected) => logger.LogInformation(
                "{ClassName}.{MethodName}() Helper service of session {SessionId} ({Username}) connected: {IsConnected}",
                nameof(Program), nameof(HelperServiceIpcConnectionChange), sessionId, username, isConnected);
        });
        services.AddSingleton<ICallbackManager, HelperServiceCallbackManager>();
        // The three IPC handlers are the last hosted services registered, so they start after the
        // transports and everything else added here.
        services.AddHostedService<CstIpcRequestHandler>();
        services.AddHostedService<CstIpcNotificationHandler>();
        services.AddHostedService<CstIpcCommandResponseHandler>();
    }

    /// <summary>
    /// Registers a feature as a singleton, a hosted service and an observable of its state.
    /// </summary>
    private static void AddFeature<T>(IServiceCollection services) where T : BaseFeature
    {
        // The feature is created once, and both the hosted entry and the observable entry resolve
        // that instance, so the object the host starts is the object observers subscribe to.
        services.AddSingleton<T>();
        services.AddHostedService(sp => sp.GetRequiredService<T>());
        services.AddSingleton<IObservable<IFeatureState>>(sp => sp.GetRequiredService<T>());
    }

    /// <summary>
    /// Registers one instance under its interface and as a hosted service.
    /// </summary>
    private static void AddHostedSingleton<TI, T>(IServiceCollection services) where TI : class where T : class, TI, IHostedService
    {
        // Without the forwarding factories, AddHostedService<T> and AddSingleton<TI, T> would each
        // create their own T, and users of the interface would get an instance the host never
        // starts.
        services.AddSingleton<T>();
        services.AddSingleton<TI>(sp => sp.GetRequiredService<T>());
        services.AddHostedService(sp => sp.GetRequiredService<T>());
    }
}
