/*
 * Decides whether an onlooker is in front of the screen and starts or stops
 * IOnlookerDetectionActor to match. Every incoming event (CST enable/disable, external monitor,
 * power source, battery, sensor capabilities, biometric sensor, detected faces) goes through
 * HandleEvent into UpdateAndRefresh. There, under stateLock, it updates a field or currentState
 * and then runs RefreshOnlookerDetection. Option changes take the same path from a change
 * subscription opened in ExecuteAsync. ExecuteAsync must store the shutdown token before
 * registering handlers, and on exit it unregisters them before stopping the actor. Snooze requests
 * bypass the lock and go straight to the actor through the command handler registered in the
 * constructor.
 */
using Intel.Cst.Client;
using Intel.Cst.Core.Bus;
using Intel.Cst.Core.Conf;
using Intel.Cst.Core.EventSource;
using Intel.Cst.Core.Feature.Components;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Core.Util;
using Intel.Cst.Ipc;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Feature;

/// <summary>
/// Decides from the faces in front of the screen whether an onlooker is present and drives
/// IOnlookerDetectionActor, which dims after the detection delay. Clients can snooze it.
/// </summary>
internal class OnlookerDetectionFeature : BaseFeature
{
    /// <summary>
    /// Settings for this feature. Updates never mutate an instance: UpdateOptionFromFeatureProperty
    /// changes a clone, and the config provider hands out whole Options objects.
    /// </summary>
    public class Options : IFeatureConfig
    {
        public bool OnlookerDetectionEnabled { get; set; } = true;
        /// <summary>
        /// Read by OkToRun: when false, a connected external monitor stops the feature at once.
        /// </summary>
        public bool EnableOnlookerDetectionWithExternalMonitor { get; set; } = true;
        /// <summary>
        /// Time in ms an onlooker must be present before the actor acts.
        /// </summary>
        public int DetectionDelayInterval { get; set; } = DEFAULT_DETECTION_DELAY_INTERVAL;
        /// <summary>
        /// Not read in this class; the actor gets the whole Options through OptionsProvider and
        /// StartOnlookerDetection.
        /// </summary>
        public bool DimWhenOnlookerDetected { get; set; } = true;
        public int DimmingInterval { get; set; } = DEFAULT_DIMMING_INTERVAL;
        /// <summary>
        /// Brightness target in percent.
        /// </summary>
        public int DimTarget { get; set; } = DEFAULT_DIM_TARGET;
        /// <summary>
        /// Copied into currentState by ApplyOptions, where it takes part in FeatureCapable together
        /// with the battery and power values.
        /// </summary>
        public bool EnableOnLowBattery { get; set; } = true;
        /// <summary>
        /// Normalized as a percentage and cast to uint by ApplyOptions before currentState compares
        /// it with the battery level.
        /// </summary>
        public int LowBatteryRemainingPercentageLimit { get; set; } = DEFAULT_LOW_BATTERY_REMAINING_PERCENTAGE_LIMIT;
        /// <summary>
        /// Time in ms the onlooker must be gone before the actor stops.
        /// </summary>
        public int OnlookerAbsenceWaitInterval { get; set; } = DEFAULT_ONLOOKER_ABSENCE_WAIT_INTERVAL;
        /// <summary>
        /// Consulted by the policy at each refresh, and only counts when
        /// currentState.AttentionCapable is also true.
        /// </summary>
        public bool UseFaceAttention { get; set; } = false;

        /// <summary>
        /// Maps all ten settings one to one onto the client-side OnlookerDetectionFeatures type.
        /// </summary>
        public FeatureSetting AsClientFeatureSetting()
        {
            return new OnlookerDetectionFeatures()
            {
                OnlookerDetectionEnabled = OnlookerDetectionEnabled,
                EnableOnlookerDetectionWithExternalMonitor = EnableOnlookerDetectionWithExternalMonitor,
                DetectionDelayInterval = DetectionDelayInterval,
                DimWhenOnlookerDetected = DimWhenOnlookerDetected,
                DimmingInterval = DimmingInterval,
                DimTarget = DimTarget,
                EnableOnLowBattery = EnableOnLowBattery,
                LowBatteryRemainingPercentageLimit = LowBatteryRemainingPercentageLimit,
                OnlookerAbsenceWaitInterval = OnlookerAbsenceWaitInterval,
                UseFaceAttention = UseFaceAttention,
            };
        }

        /// <summary>
        /// Returns a changed copy, or null when the value is null, the property is not one of this
        /// feature's or the conversion throws.
        /// </summary>
        public IFeatureConfig UpdateOptionFromFeatureProperty(FeatureProperty featureProperty, object propertyValue)
        {
            // The clone is taken before the checks, so a rejected update leaves the current
            // options untouched and the clone is simply dropped.
            var newOptions = (Options)Clone();
            try
            {
                if (propertyValue is null)
                {
                    return null!;
                }
                // For example, DimTarget with the string "30" becomes 30 through Convert.ToInt32,
                // but "abc" throws FormatException and the catch below returns null.
                switch (featureProperty)
                {
                    case FeatureProperty.FeatureEnabled:
                        newOptions.OnlookerDetectionEnabled = Convert.ToBoolean(propertyValue);
                        break;
                    case FeatureProperty.EnableWithExtMonitor:
                        newOptions.EnableOnlookerDetectionWithExternalMonitor = Convert.ToBoolean(propertyValue);
                        break;
                    case FeatureProperty.DetectionDelayInterval:
                        newOptions.DetectionDelayInterval = Convert.ToInt32(propertyValue);
                        break;
                    case FeatureProperty.DimWhenOnlookerDetected:
                        newOptions.DimWhenOnlookerDetected = Convert.ToBoolean(propertyValue);
                        break;
                    case FeatureProperty.DimmingInterval:
                        newOptions.DimmingInterval = Convert.ToInt32(propertyValue);
                        break;
                    case FeatureProperty.DimTarget:
                        newOptions.DimTarget = Convert.ToInt32(propertyValue);
                        break;
                    case FeatureProperty.EnableOnLowBattery:
                        newOptions.EnableOnLowBattery = Convert.ToBoolean(propertyValue);
                        break;
                    case FeatureProperty.LowBatteryRemainingPercentageLimit:
                        newOptions.LowBatteryRemainingPercentageLimit = Convert.ToInt32(propertyValue);
                        break;
                    case FeatureProperty.OnlookerAbsenceWaitInterval:
                        newOptions.OnlookerAbsenceWaitInterval = Convert.ToInt32(propertyValue);
                        break;
                    case FeatureProperty.UseFaceAttention:
                        newOptions.UseFaceAttention = Convert.ToBoolean(propertyValue);
                        break;
                    // A property belonging to another feature returns null rather than an
                    // unchanged copy.
                    default:
                        return null!;
                }
            }
            catch (Exception)
            {
                return null!;
            }
            return newOptions;
        }

        public void SetFromClientFeatureSetting(FeatureSetting settings)
        {
            throw new NotSupportedException();
        }

        public Tuple<bool, string> Validate()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Each interval is normalized against the 0 to 28800000 ms range, with its default as
        /// fallback. The two percentages go through the percentage rule with their defaults.
        /// </summary>
        public void Normalize()
        {
            DetectionDelayInterval = OptionsValidator.NormalizeNumericOption(DetectionDelayInterval, OPTION_MILLISECOND_MIN, OPTION_MILLISECOND_MAX, DEFAULT_DETECTION_DELAY_INTERVAL);
            DimmingInterval = OptionsValidator.NormalizeNumericOption(DimmingInterval, OPTION_MILLISECOND_MIN, OPTION_MILLISECOND_MAX, DEFAULT_DIMMING_INTERVAL);
            OnlookerAbsenceWaitInterval = OptionsValidator.NormalizeNumericOption(OnlookerAbsenceWaitInterval, OPTION_MILLISECOND_MIN, OPTION_MILLISECOND_MAX, DEFAULT_ONLOOKER_ABSENCE_WAIT_INTERVAL);
            DimTarget = OptionsValidator.NormalizePercentageOption(DimTarget, DEFAULT_DIM_TARGET);
            LowBatteryRemainingPercentageLimit = OptionsValidator.NormalizePercentageOption(LowBatteryRemainingPercentageLimit, DEFAULT_LOW_BATTERY_REMAINING_PERCENTAGE_LIMIT);
        }

        /// <summary>
        /// All settings are value types, so a memberwise copy is a full copy.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Equals and GetHashCode cover the same ten properties, so equal options hash alike. A new
        /// setting must be added to both, and to AsClientFeatureSetting and
        /// UpdateOptionFromFeatureProperty.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return obj is Options options &&
                   OnlookerDetectionEnabled == options.OnlookerDetectionEnabled &&
                   EnableOnlookerDetectionWithExternalMonitor == options.EnableOnlookerDetectionWithExternalMonitor &&
                   DetectionDelayInterval == options.DetectionDelayInterval &&
                   DimWhenOnlookerDetected == options.DimWhenOnlookerDetected &&
                   DimmingInterval == options.DimmingInterval &&
                   DimTarget == options.DimTarget &&
                   EnableOnLowBattery == options.EnableOnLowBattery &&
                   LowBatteryRemainingPercentageLimit == options.LowBatteryRemainingPercentageLimit &&
                   OnlookerAbsenceWaitInterval == options.OnlookerAbsenceWaitInterval &&
                   UseFaceAttention == options.UseFaceAttention;
        }

        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(OnlookerDetectionEnabled);
            hash.Add(EnableOnlookerDetectionWithExternalMonitor);
            hash.Add(DetectionDelayInterval);
            hash.Add(DimWhenOnlookerDetected);
            hash.Add(DimmingInterval);
            hash.Add(DimTarget);
            hash.Add(EnableOnLowBattery);
            hash.Add(LowBatteryRemainingPercentageLimit);
            hash.Add(OnlookerAbsenceWaitInterval);
            hash.Add(UseFaceAttention);
            return hash.ToHashCode();
        }
    }

    /// <summary>
    /// Defaults used both as initial property values and as the fallbacks passed to
    /// OptionsValidator in Normalize.
    /// </summary>
    private const int DEFAULT_DETECTION_DELAY_INTERVAL = 5000; // 5s
    private const int DEFAULT_DIMMING_INTERVAL = 5000;         // 5s
    private const int DEFAULT_DIM_TARGET = 0;
    private const int DEFAULT_LOW_BATTERY_REMAINING_PERCENTAGE_LIMIT = 15;
    private const int DEFAULT_ONLOOKER_ABSENCE_WAIT_INTERVAL = 5000; // 5s
    /// <summary>
    /// A minimum of 0 allows a zero delay or absence wait.
    /// </summary>
    private const int OPTION_MILLISECOND_MIN = 0;
    private const int OPTION_MILLISECOND_MAX = 28800000; // 8 hours

    /// <summary>
    /// Sent by the client SDK's SnoozeOnlookerDetection with the snooze time in ms.
    /// </summary>
    private const string SNOOZE_COMMAND = "set_value ONLOOKER_SNOOZE";

    private readonly ILogger<OnlookerDetectionFeature> logger;
    private readonly ILoggerFactory loggerFactory;
    /// <summary>
    /// Read with GetConfig at each refresh, so OkToRun and the actor always see the latest options.
    /// </summary>
    private readonly IConfigProvider<Options> options;
    private readonly IEventSource<EnableDisableChangeEvent> enableDisableEventSource;
    private readonly IEventSource<OnlookerFacesChangeEvent> facesChangeEventSource;
    private readonly IEventSource<OnlookerSensorChangeEvent> sensorChangeEventSource;
    private readonly IEventSource<BiometricPresenceSensorChangeEvent> biometricSensorChangeEventSource;
    private readonly IEventSource<ExternalMonitorEvent> externalMonitorEventSource;
    private readonly IEventSource<OsPowerSourceChangeEvent> osPowerSourceChangeEventSource;
    private readonly IEventSource<BatteryPercentageEvent> batteryPercentageEventSource;
    private readonly IOnlookerDetectionActor actor;
    /// <summary>
    /// Built in the constructor from two lambdas, so the attention and face identity conditions are
    /// evaluated on every call rather than fixed at construction.
    /// </summary>
    private readonly OnlookerDetectionPolicyEngine policy;
    /// <summary>
    /// Holds the sensor, capability, power and battery values, derives FeatureCapable from them,
    /// and reports changes through ReportFeatureStateChanged.
    /// </summary>
    private readonly OnlookerDetectionFeatureState currentState;

    /// <summary>
    /// Starts true, so the feature may run before the first enable/disable event arrives.
    /// </summary>
    private bool cstEnabled = true;
    private bool externalMonitorConnected;
    private bool faceIdEnrolled;
    /// <summary>
    /// Result of the previous refresh. RefreshOnlookerDetection compares against it to choose a
    /// delayed stop only when an onlooker has just left.
    /// </summary>
    private bool onlookerPresent;
    /// <summary>
    /// Empty until the first faces event, so early refreshes see no faces and do not start the
    /// actor.
    /// </summary>
    private IList<FaceData> lastFaces = [];
    /// <summary>
    /// Serializes the handlers, so each refresh sees a consistent set of values.
    /// </summary>
    private readonly SemaphoreSlim stateLock = new(1, 1);
    /// <summary>
    /// Stays the default token until ExecuteAsync assigns it. Lock waits made before then cannot be
    /// canceled.
    /// </summary>
    private CancellationToken serviceShutdownToken;

    public OnlookerDetectionFeature(ILoggerFactory loggerFactory,
        IConfigProvider<Options> options,
        IEventSource<EnableDisableChangeEvent> enableDisableEventSource,
        IEventSource<OnlookerFacesChangeEvent> facesChangeEventSource,
        IEventSource<OnlookerSensorChangeEvent> sensorChangeEventSource,
        IEventSource<BiometricPresenceSensorChangeEvent> biometricSensorChangeEventSource,
        IEventSource<ExternalMonitorEvent> externalMonitorEventSource,
        IEventSource<OsPowerSourceChangeEvent> osPowerSourceChangeEventSource,
        IEventSource<BatteryPercentageEvent> batteryPercentageEventSource,
        FaceIdConfiguration faceIdConfiguration,
        IOnlookerDetectionActor actor,
        IExecuteCommandHandler executeCommandHandler)
    {
        this.loggerFactory = loggerFactory;
        logger = loggerFactory.CreateLogger<OnlookerDetectionFeature>();
        this.options = options;
        this.enableDisableEventSource = enableDisableEventSource;
        this.facesChangeEventSource = facesChangeEventSource;
        this.sensorChangeEventSource = sensorChangeEventSource;
        this.biometricSensorChangeEventSource = biometricSensorChangeEventSource;
        this.externalMonitorEventSource = externalMonitorEventSource;
        this.osPowerSourceChangeEventSource = osPowerSourceChangeEventSource;
        this.batteryPercentageEventSource = batteryPercentageEventSource;
        this.actor = actor;
        // The state calls ReportFeatureStateChanged whenever one of its values changes.
        currentState = new OnlookerDetectionFeatureState(loggerFactory, ReportFeatureStateChanged);

        // Attention and face identity are used only when the sensor supports them and, for face
        // identity, when it is enabled and a face is enrolled.
        policy = OnlookerDetectionPolicies.FaceIdPolicy(
            () => this.options.GetConfig().UseFaceAttention && currentState.AttentionCapable,
            () => faceIdConfiguration.FaceIdEnabled && currentState.FaceIdCapable && faceIdEnrolled);

        // The actor pulls the options through this delegate on demand instead of holding a copy.
        this.actor.OptionsProvider = () => this.options.GetConfig();
        // These callbacks write into currentState directly, outside stateLock.
        this.actor.OnOnlookerActiveChange += (_, active) => currentState.OnlookerDetected = active;
        this.actor.OnSnoozeActiveChange += (_, active) => currentState.SnoozeActive = active;

        // Registered in the constructor, so snooze requests can arrive before ExecuteAsync has
        // run.
        executeCommandHandler.RegisterHandler(SNOOZE_COMMAND, HandleSnoozeRequest);
    }

    protected override IFeatureState CurrentState => currentState;

    private async Task RegisterEventSources()
    {
        // The faces source is registered last, after the sources that set the gating values, and
        // is unregistered first below. No face-driven refresh starts while the other handlers are
        // missing.
        await enableDisableEventSource.RegisterEventHandler(HandleCstEnableDisable);
        await externalMonitorEventSource.RegisterEventHandler(HandleExternalMonitor);
        await osPowerSourceChangeEventSource.RegisterEventHandler(HandleOsPowerSource);
        await batteryPercentageEventSource.RegisterEventHandler(HandleBatteryPercentage);
        await sensorChangeEventSource.RegisterEventHandler(HandleSensorChange);
        await biometricSensorChangeEventSource.RegisterEventHandler(HandleBiometricSensorChange);
        await facesChangeEventSource.RegisterEventHandler(HandleFacesChange);
    }

    private async Task UnregisterEventSources()
    {
        await facesChangeEventSource.UnregisterEventHandler(HandleFacesChange);
        await enableDisableEventSource.UnregisterEventHandler(HandleCstEnableDisable);
        await externalMonitorEventSource.UnregisterEventHandler(HandleExternalMonitor);
        await osPowerSourceChangeEventSource.UnregisterEventHandler(HandleOsPowerSource);
        await batteryPercentageEventSource.UnregisterEventHandler(HandleBatteryPercentage);
        await sensorChangeEventSource.UnregisterEventHandler(HandleSensorChange);
        await biometricSensorChangeEventSource.UnregisterEventHandler(HandleBiometricSensorChange);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogTrace($"{nameof(OnlookerDetectionFeature)}.{nameof(ExecuteAsync)}() started.");
        // Stored before any handler is registered, so every UpdateAndRefresh wait can be canceled
        // by shutdown.
        serviceShutdownToken = stoppingToken;
        actor.ShutdownToken = stoppingToken;
        try
        {
            await RegisterEventSources();

            using CallbackContainer callbackContainer = new CallbackContainer(loggerFactory);
            using ISubscription<Options> optionsSubscription = options.GetChangeListener();
            // Option changes are delivered to HandleOptionsChange through the container. Both are
            // disposed when the try block ends, before the finally runs.
            callbackContainer.AddCallback(optionsSubscription.Reader, HandleOptionsChange);

            // The first refresh runs with the current options and the initial field values,
            // because no event may have arrived yet.
            await UpdateAndRefresh(() => ApplyOptions(options.GetConfig()));
            logger.LogTrace($"{nameof(OnlookerDetectionFeature)}.{nameof(ExecuteAsync)}() initialization complete.");

            // Waits until stoppingToken is canceled; meanwhile the event handlers and the options
            // callback do all the work.
            await stoppingToken;
        }
        catch (OperationCanceledException)
        {
            // Expected on shutdown.
        }
        catch (Exception e)
        {
            logger.LogError(e, "{ClassName}.{MethodName}() Error starting onlooker detection: {Exception}", nameof(OnlookerDetectionFeature), nameof(ExecuteAsync), e);
            throw;
        }
        finally
        {
            // Handlers are removed before the actor is stopped, so no late event can start
            // detection again after the stop.
            await UnregisterEventSources();
            // Stopping restores any dimming, so the service never exits with the screen dimmed.
            try
            {
                await actor.StopOnlookerDetection();
            }
            catch (Exception e)
            {
                logger.LogError(e, "{ClassName}.{MethodName}() Unable to stop onlooker detection on shutdown! Exception: {Exception}", nameof(OnlookerDetectionFeature), nameof(ExecuteAsync), e);
            }
            logger.LogTrace($"{nameof(OnlookerDetectionFeature)}.{nameof(ExecuteAsync)}() stopped!");
        }
    }

    /// <summary>
    /// Handles "set_value ONLOOKER_SNOOZE"; the input is the snooze time in ms, and 0 is a no-op.
    /// </summary>
    private async Task<object?> HandleSnoozeRequest(string requestorUsername, object inputData)
    {
        // Convert.ToInt32 throws on input that is not numeric. "1500" becomes a 1500 ms snooze,
        // while 0 or a negative value is ignored.
        int snoozeTime = Convert.ToInt32(inputData);
        logger.LogTrace("{ClassName}.{MethodName}() Snooze requested by {User} for {SnoozeTime} ms", nameof(OnlookerDetectionFeature), nameof(HandleSnoozeRequest), requestorUsername, snoozeTime);
        if (snoozeTime > 0)
        {
            await actor.StartSnooze(snoozeTime);
        }
        // The command has no result value.
        return null;
    }

    private void ApplyOptions(Options newOptions)
    {
        // Only the two battery settings are copied into currentState. Every other option is read
        // from options.GetConfig() at refresh time.
        currentState.EnableOnLowBattery = newOptions.EnableOnLowBattery;
        currentState.LowBatteryRemainingPercentageLimit = (uint)newOptions.LowBatteryRemainingPercentageLimit;
    }

    private async Task HandleOptionsChange(Options newOptions, CancellationToken stoppingToken)
    {
        logger.LogTrace("{ClassName}.{MethodName}() Got options change! Enabled: {Enabled}", nameof(OnlookerDetectionFeature), nameof(HandleOptionsChange), newOptions.OnlookerDetectionEnabled);
        // Goes through the same locked update and refresh as the events, so a new Enabled or
        // monitor setting takes effect at once.
        await UpdateAndRefresh(() => ApplyOptions(newOptions));
    }

    /// <summary>
    /// Applies one change under stateLock, then refreshes the actor.
    /// </summary>
    private async Task UpdateAndRefresh(System.Action update)
    {
        // The wait is outside the try, so a wait canceled by shutdown throws without releasing a
        // lock it never took.
        await stateLock.WaitAsync(serviceShutdownToken);
        try
        {
            // The update runs before the refresh, inside the lock, so the refresh always sees the
            // value just written.
            update();
            await RefreshOnlookerDetection();
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// Event handlers are async void, so every change goes through here and errors are logged.
    /// </summary>
    private async void HandleEvent(AbstractSensorEvent? evt, System.Action update, string methodName)
    {
        // A null event ends the handler silently, without taking the lock or refreshing.
        if (evt is null)
        {
            return; // Previous event wasn't handled
        }
        try
        {
            logger.LogTrace("{ClassName}.{MethodName}({Event}) started.", nameof(OnlookerDetectionFeature), methodName, evt);
            // On shutdown the lock wait throws OperationCanceledException, which is swallowed
            // below. Any other error is logged and not rethrown, because an async void method has
            // no caller to receive it.
            await UpdateAndRefresh(update);
        }
        catch (OperationCanceledException)
        {
            // Shutting down.
        }
        catch (Exception e)
        {
            logger.LogError(e, "{ClassName}.{MethodName}({Event}) Error handling event: {Exception}", nameof(OnlookerDetectionFeature), methodName, evt, e);
        }
    }

    /// <summary>
    /// When CST is disabled, OkToRun fails and the next refresh stops the actor at once.
    /// </summary>
    private void HandleCstEnableDisable(object? sender, EnableDisableChangeEvent evt) =>
        HandleEvent(evt, () => cstEnabled = evt.CstEnabled, nameof(HandleCstEnableDisable));

    private void HandleExternalMonitor(object? sender, ExternalMonitorEvent evt) =>
        HandleEvent(evt, () => externalMonitorConnected = evt.hasExternalMonitor, nameof(HandleExternalMonitor));

    /// <summary>
    /// Power and battery changes only touch currentState. The refresh that follows re-evaluates
    /// FeatureCapable through OkToRun.
    /// </summary>
    private void HandleOsPowerSource(object? sender, OsPowerSourceChangeEvent evt) =>
        HandleEvent(evt, () => currentState.PowerState = evt.state, nameof(HandleOsPowerSource));

    private void HandleBatteryPercentage(object? sender, BatteryPercentageEvent evt) =>
        HandleEvent(evt, () => currentState.BatteryPercentage = evt.newPercentage, nameof(HandleBatteryPercentage));

    /// <summary>
    /// The capability flags and enrollment written here are read by the policy lambdas at the
    /// refresh that follows.
    /// </summary>
    private void HandleSensorChange(object? sender, OnlookerSensorChangeEvent evt) =>
        HandleEvent(evt, () =>
        {
            currentState.SensorStatus = evt.SensorStatus;
            currentState.FaceIdCapable = evt.FaceIdCapable;
            currentState.AttentionCapable = evt.AttentionCapable;
            faceIdEnrolled = evt.FaceIdEnrolled;
        }, nameof(HandleSensorChange));

    /// <summary>
    /// Records whether the reporting biometric sensor is external, which currentState uses for
    /// FeatureCapable.
    /// </summary>
    private void HandleBiometricSensorChange(object? sender, BiometricPresenceSensorChangeEvent evt) =>
        HandleEvent(evt, () => currentState.ExternalSensorActive = evt.sensor.IsExternalSensor(), nameof(HandleBiometricSensorChange));

    /// <summary>
    /// The whole face list is replaced; each refresh hands the latest list to the policy.
    /// </summary>
    private void HandleFacesChange(object? sender, OnlookerFacesChangeEvent evt) =>
        HandleEvent(evt, () => lastFaces = evt.FacesDetected, nameof(HandleFacesChange));

    /// <summary>
    /// The feature may run while CST and the feature are enabled, the state is capable (valid
    /// sensor, no external sensor, battery rules) and an external monitor is allowed or absent.
    /// </summary>
    private bool OkToRun()
    {
        var currentOptions = options.GetConfig();
        // For example, with CST and the feature enabled and the state capable, connecting a
        // monitor while EnableOnlookerDetectionWithExternalMonitor is false gives false.
        return cstEnabled && currentOptions.OnlookerDetectionEnabled && currentState.FeatureCapable &&
            (!externalMonitorConnected || currentOptions.EnableOnlookerDetectionWithExternalMonitor);
    }

    /// <summary>
    /// Caller holds stateLock. An onlooker starts (or re-applies options to) detection; when the
    /// onlooker leaves the stop waits OnlookerAbsenceWaitInterval; when the feature may not run
    /// it stops at once.
    /// </summary>
    private async Task RefreshOnlookerDetection()
    {
        var currentOptions = options.GetConfig();
        bool okToRun = OkToRun();
        bool wasPresent = onlookerPresent;
        // The policy is consulted only when running is allowed, so onlookerPresent is false
        // whenever the feature may not run. As a result, a later refresh never takes the
        // delayed-stop branch for an onlooker seen only while blocked.
        onlookerPresent = okToRun && policy.OnlookerPresent(lastFaces);

        if (onlookerPresent)
        {
            // Called again on every refresh while an onlooker is present, including refreshes
            // caused by battery or option events.
            await actor.StartOnlookerDetection(currentOptions, serviceShutdownToken);
        }
        else if (!okToRun)
        {
            // Called on each refresh while the feature may not run, even if the actor is already
            // stopped.
            await actor.StopOnlookerDetection();
        }
        else if (wasPresent)
        {
            // Example: faces show an onlooker and detection starts. The next faces event shows
            // none, so this branch stops after 5000 ms by default. A further empty event has
            // wasPresent false and does nothing.
            await actor.StopOnlookerDetection(currentOptions.OnlookerAbsenceWaitInterval);
        }
    }
}
