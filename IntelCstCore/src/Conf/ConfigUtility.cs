/*
 * Keeps the feature option sets (lock, dimming, wake, onlooker and the others) in step between the
 * config files on disk and the sections of the config holder, which are empty for the active user
 * and "$GLOBAL" for the shared defaults. Public calls check the requested mode and user, then take
 * a single semaphore that serialises all changes to the in-memory sections and the loaded-user
 * marker. A set request edits the cloned option sets, normalizes them, writes them to a file
 * stream and pushes them back into the holder. A global set also copies the change into every
 * other user's file and into the current user's file. Enable and disable outcomes are reported
 * through background action handlers.
 */
using Intel.Cst.Client;
using Intel.Cst.Core.Action;
using Intel.Cst.Core.Feature;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Conf;
internal class ConfigUtility : IConfigUtility
{
    readonly ILogger<ConfigUtility> logger;
    private readonly IFileManager fileManager;
    private readonly IConfigHolder configHolder;
    private readonly IUserUtility userUtility;
    private readonly IConfigFileManipulator fileManipulator;
    private readonly ActionHandler.IActionHandler<SendErrorAction> sendErrorActionHandler;
    private readonly ActionHandler.IActionHandler<SendEnableDisableSuccessAction> sendEnableDisableSuccessActionHandler;
    /// <summary>
    /// Name of the user whose options now fill the empty section; it is empty after defaults or a
    /// global set with no logged-in user. Reads and local sets compare against it to decide whether
    /// the user's file must be reloaded first.
    /// </summary>
    private string loadedConfigUser;

    // Lock all public methods to prevent unsynchronized modification of state!
    private readonly SemaphoreSlim configSubsystemLock = new SemaphoreSlim(1, 1);

    public ConfigUtility(ILogger<ConfigUtility> logger,
        IFileManager fileManager,
        IConfigHolder configHolder,
        IUserUtility userUtility,
        IConfigFileManipulator fileManipulator,
        ActionHandler.IActionHandler<SendErrorAction> sendErrorActionHandler,
        ActionHandler.IActionHandler<SendEnableDisableSuccessAction> sendEnableDisableSuccessActionHandler)
    {
        this.logger = logger;
        this.fileManager = fileManager;
        this.configHolder = configHolder;
        this.userUtility = userUtility;
        this.fileManipulator = fileManipulator;
        this.sendErrorActionHandler = sendErrorActionHandler;
        this.sendEnableDisableSuccessActionHandler = sendEnableDisableSuccessActionHandler;
    }

    /// <summary>
    /// Rejects the Reserved mode and unauthorised global callers before taking the lock, so a
    /// refused request never waits on it. Only the Enable property triggers a success or failure
    /// notification.
    /// </summary>
    public async Task SetOption(string requestorUsername, FeatureType featureType, FeatureProperty featureProperty, object propertyValue, SettingsAccessType settingsMode)
    {
        this.logger.LogTrace($"{nameof(ConfigUtility)}.{nameof(SetOption)}() SetOption request for feature {featureType}, property {featureProperty}, mode {settingsMode}.");

        if (settingsMode == SettingsAccessType.Reserved)
        {
            throw new Exception("Cannot use reserved mode!");
        }
        else if (settingsMode == SettingsAccessType.Global)
        {
            if (!this.userUtility.IsGlobalModeUser(requestorUsername))
            {
                throw new Exception("User not authorized for global mode!");
            }
        }

        await this.configSubsystemLock.WaitAsync();

        try
        {
            // Check that the requesting user corresponds to the active user
            (var activeUser, var isActiveUser) = this.userUtility.IsLocalModeUser(requestorUsername);

            // Only Local mode needs a resolved, active requestor; a global request goes on even
            // when no user is active.
            if (settingsMode == SettingsAccessType.Local && string.IsNullOrEmpty(activeUser))
            {
                throw new Exception("Cannot determine active user!");
            }
            else if (settingsMode == SettingsAccessType.Local && !isActiveUser)
            {
                throw new Exception("Cannot set user-level options for inactive users!");
            }

            try
            {
                // Any mode other than Global reaches here as Local, because Reserved has already
                // thrown.
                if (settingsMode == SettingsAccessType.Global)
                {
                    await HandleGlobalSetRequest(featureType, featureProperty, propertyValue);
                }
                else
                {
                    await HandleLocalSetRequest(activeUser, featureType, featureProperty, propertyValue);
                }
            }
            catch
            {
                // A failed Enable request for a truthy value such as true is reported as an enable
                // failure, and a false one as a disable failure. The original exception is still
                // rethrown to the caller.
                if (featureProperty == FeatureProperty.Enable)
                {
                    var errorType = Convert.ToBoolean(propertyValue) ? ErrorType.IAL_EnableFailure : ErrorType.IAL_DisableFailure;
                    // The notification runs on the thread pool and is not awaited, so a slow
                    // handler cannot hold the lock or delay the rethrow.
                    _ = Task.Run(async () => await this.sendErrorActionHandler.SendAction(new SendErrorAction(typeof(ConfigUtility),
                        errorType, featureType, Convert.ToBoolean(propertyValue)), CancellationToken.None));
                }

                throw;
            }

            // Send Enable/Disable Success Notification
            if (featureProperty == FeatureProperty.Enable)
            {
                // This is reached only when the handler returned without throwing. Like the
                // failure report, it is fire-and-forget, so it may run after the lock has been
                // released.
                var responseType = Convert.ToBoolean(propertyValue) ? ResponseType.IAL_EnableSuccess : ResponseType.IAL_DisableSuccess;
                _ = Task.Run(async () => await this.sendEnableDisableSuccessActionHandler.SendAction(new SendEnableDisableSuccessAction(typeof(ConfigUtility),
                    responseType, featureType), CancellationToken.None));
            }
        }
        finally
        {
            // Released on every path, including the authorization exceptions thrown inside the
            // try, so the next call is never blocked.
            this.configSubsystemLock.Release();
        }
    }

    /// <summary>
    /// Must run with the lock held. It makes sure the empty section holds this user's options,
    /// applies the change to a clone, and commits it to both the user's file and the holder.
    /// </summary>
    private async Task HandleLocalSetRequest(string username, FeatureType featureType, FeatureProperty featureProperty, object propertyValue)
    {
        // Without this reload the change would be applied on top of another user's options and
        // written into this user's file.
        if (this.loadedConfigUser != username)
        {
            SetActiveConfigFromUserNoLock(username);
        }

        var userFeatures = this.GetActiveConfig();
        userFeatures = UpdateConfigurationFeatures(userFeatures, featureType, featureProperty, propertyValue);

        // Should commit my changes to disk regardless of any external div
        await Task.Run(() => CommitLocalConfig(userFeatures, username));
    }

    /// <summary>
    /// Commits the global file and the current user's file first, then rewrites every other user's
    /// file from its own stored options. Other users therefore keep their own values and only take
    /// the changed property.
    /// </summary>
    private async Task HandleGlobalSetRequest(FeatureType featureType, FeatureProperty featureProperty, object propertyValue)
    {
        // Should commit my changes to disk regardless of any external div
        await Task.Run(() => CommitGlobalConfig(featureType, featureProperty, propertyValue));

        var currentUser = userUtility.GetCurrentUserId();
        // Each stream is disposed after its turn. An update failure is logged and rethrown, which
        // stops the loop and leaves the later files unchanged.
        foreach (var userConfigFile in fileManager.GetAllUserStreams())
        {
            using (var userConfigStream = userConfigFile.Stream)
            {
                // Only modify users that are NOT active
                if (string.IsNullOrEmpty(currentUser) || userConfigFile.Name != currentUser)
                {
                    // When no user is logged in, the current-user id is empty, so every user file
                    // is rewritten here.
                    try
                    {
                        var userFeatures = await Task.Run(() => fileManipulator.LoadConfigFromStream(SettingsAccessType.Local, userConfigStream)); // Async workaround to avoid asnyc File io
                        userFeatures = this.UpdateConfigurationFeatures(userFeatures, featureType, featureProperty, propertyValue);
                        // Unlike the local commit, this path does not call Normalize on the loaded
                        // options before writing them.
                        this.fileManipulator.WriteConfigToStream(userFeatures, userConfigStream);
                    }
                    catch (Exception e)
                    {
                        this.logger.LogError($"{nameof(ConfigUtility)}.{nameof(HandleGlobalSetRequest)}() Got exception {e} while updating a user's settings file via the global API!");
                        throw;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns a new set in which only the options of the given feature are replaced by the result
    /// of that feature's UpdateOptionFromFeatureProperty. The other seven option objects are
    /// carried over as the same references.
    /// </summary>
    private ConfigurationFeatures UpdateConfigurationFeatures(ConfigurationFeatures settings, FeatureType featureType, FeatureProperty featureProperty, object propertyValue)
    {
        var lockSettings = settings.lockFeatures;
        var brightnessSettings = settings.adaptiveDimmingFeatures;
        var noLockSettings = settings.noLockOnPresenceFeatures;
        var wakeFeatures = settings.wakeFeatures;
        var onlookerDetectionFeatures = settings.onlookerDetectionFeatures;
        var appFeatures = settings.appFeatures;
        var touchPauseScanFeatures = settings.osHumanPresenceExtensionFeatures?.touchPauseScanFeatures;
        var adaptiveRefreshRateFeatures = settings.osHumanPresenceExtensionFeatures?.userBasedRefreshRateFeatures;

        switch (featureType)
        {
            case FeatureType.WalkAwayLock:
                // The null-conditional turns a missing section, or an update that yields null,
                // into a null value that the check below rejects.
                lockSettings = (WalkAwayLockFeature.Options)lockSettings?.UpdateOptionFromFeatureProperty(featureProperty, propertyValue);
                break;
            case FeatureType.AdaptiveDimming:
                brightnessSettings = (AdaptiveDimmingFeature.Options)brightnessSettings?.UpdateOptionFromFeatureProperty(featureProperty, propertyValue);
                break;
            case FeatureType.NoLockOnPresence:
                noLockSettings = (NoLockOnPresenceFeature.Options)noLockSettings?.UpdateOptionFromFeatureProperty(featureProperty, propertyValue);
                break;
            case FeatureType.WakeOnApproach:
                wakeFeatures = (WakeOnApproachFeature.Options)wakeFeatures?.UpdateOptionFromFeatureProperty(featureProperty, propertyValue);
                break;
            case FeatureType.Application:
                appFeatures = (AppOptions)appFeatures?.UpdateOptionFromFeatureProperty(featureProperty, propertyValue);
                break;
            case FeatureType.OnlookerDetection:
                onlookerDetectionFeatures = (OnlookerDetectionFeature.Options)onlookerDetectionFeatures?.UpdateOptionFromFeatureProperty(featureProperty, propertyValue);
                break;
            case FeatureType.TouchPauseScan:
                touchPauseScanFeatures = (TouchPauseScanFeature.Options)touchPauseScanFeatures?.UpdateOptionFromFeatureProperty(featureProperty, propertyValue);
                break;
            case FeatureType.UserBasedRefreshRate:
                adaptiveRefreshRateFeatures = (AdaptiveRefreshRateFeature.Options)adaptiveRefreshRateFeatures?.UpdateOptionFromFeatureProperty(featureProperty, propertyValue);
                break;
            // Any feature type without a case here is refused before anything is written.
            default:
                throw new NotImplementedException($"Configuration for feature {featureType} is not implemented!");
        }

        // This checks all eight sections, not only the changed one, so input missing any section
        // fails even when a different feature was set.
        if (lockSettings == null || wakeFeatures == null || appFeatures == null || noLockSettings == null || brightnessSettings == null || onlookerDetectionFeatures == null || touchPauseScanFeatures == null || adaptiveRefreshRateFeatures == null)
        {
            this.logger.LogError($"{nameof(ConfigUtility)}.{nameof(UpdateConfigurationFeatures)}() Attempted to set {featureProperty} to {propertyValue} but was unable to convert the value to the intended configuration property.");
            throw new Exception("Failed to set feature property!!");
        }

        // A fresh extension-options object is built each time, so the extension pair in the
        // caller's set is not replaced in place.
        return new ConfigurationFeatures
        {
            lockFeatures = lockSettings,
            wakeFeatures = wakeFeatures,
            appFeatures = appFeatures,
            noLockOnPresenceFeatures = noLockSettings,
            adaptiveDimmingFeatures = brightnessSettings,
            onlookerDetectionFeatures = onlookerDetectionFeatures,
            osHumanPresenceExtensionFeatures = new OsHumanPresenceExtensionOptions.Options
            {
                touchPauseScanFeatures = touchPauseScanFeatures,
                userBasedRefreshRateFeatures = adaptiveRefreshRateFeatures,
            },
        };
    }

    /// <summary>
    /// Runs with the lock held. It normalizes the options, writes them to the user's file, and only
    /// then makes them active with this user recorded as loaded.
    /// </summary>
    private void CommitLocalConfig(ConfigurationFeatures newFeatures, string username)
    {
        using (var stream = this.fileManager.GetUserStream(username)?.Stream)
        {
            if (stream != null)
            {
                newFeatures.Normalize();
                this.fileManipulator.WriteConfigToStream(newFeatures, stream);
            }
            else
            {
                // When the user stream cannot be obtained, the error is thrown before the
                // in-memory state is touched, so the holder keeps its previous options.
                throw new ErrorException(new Error { ErrorType = ErrorType.IAL_ConfigFileDisappearedOrInvalidAccessException, Description = "Unable to modify user's config file" });
            }

            this.SetActiveConfig(newFeatures, username);
        }
    }

    /// <summary>
    /// Applies the change to a clone of the "$GLOBAL" section, writes it to the defaults file and
    /// stores it back under "$GLOBAL". It then carries the same change into the active options.
    /// </summary>
    private void CommitGlobalConfig(FeatureType featureType, FeatureProperty featureProperty, object propertyValue)
    {
        var globalConfig = this.GetActiveGlobalConfig();
        globalConfig = UpdateConfigurationFeatures(globalConfig, featureType, featureProperty, propertyValue);

        // Normalizing before the write means the file, the holder and any user copy all hold the
        // same clamped values.
        globalConfig.Normalize();

        // Probably don't need to keep file open...
        using (var globalConfigStream = this.fileManager.GetDefaultStream().Stream)
        {
            this.fileManipulator.WriteConfigToStream(globalConfig, globalConfigStream);
        }

        // This is done after the write succeeds, so a failed write leaves the in-memory global
        // section unchanged.
        this.SetActiveGlobalConfig(globalConfig);

        // We may be at login screen.
        string currentUser = this.userUtility.GetCurrentUserId();
        // With no user logged in, the global options become the active ones and the loaded user
        // becomes empty, which a later read for an empty user name can match without reloading.
        if (string.IsNullOrEmpty(currentUser))
        {
            // Save the new config as user config since we have no users. Don't really need to do this since the changes will be made ASAP.
            this.SetActiveConfig(globalConfig, string.Empty);
        }
        else
        {
            // Starting from the active section, not from the global set, keeps the current user's
            // other settings and changes only the requested property.
            ConfigurationFeatures newUserConfig = this.GetActiveConfig();
            newUserConfig = this.UpdateConfigurationFeatures(newUserConfig, featureType, featureProperty, propertyValue);
            this.CommitLocalConfig(newUserConfig, currentUser);
        }
    }

    // This commits SETTINGS to effect - it doesnt write to disk!
    private void SetActiveConfig(ConfigurationFeatures newFeatures, string username)
    {
        // The loaded user is recorded before the sections are saved, so a throw while saving still
        // leaves the marker pointing at the new user.
        this.loadedConfigUser = username;

        // The empty section name is the active configuration read back by GetActiveConfig.
        this.configHolder.SaveConfig(newFeatures.appFeatures, string.Empty);
        this.configHolder.SaveConfig(newFeatures.lockFeatures, string.Empty);
        this.configHolder.SaveConfig(newFeatures.noLockOnPresenceFeatures, string.Empty);
        this.configHolder.SaveConfig(newFeatures.wakeFeatures, string.Empty);
        this.configHolder.SaveConfig(newFeatures.adaptiveDimmingFeatures, string.Empty);
        this.configHolder.SaveConfig(newFeatures.onlookerDetectionFeatures, string.Empty);
        this.configHolder.SaveConfig(newFeatures.osHumanPresenceExtensionFeatures.touchPauseScanFeatures, string.Empty);
        this.configHolder.SaveConfig(newFeatures.osHumanPresenceExtensionFeatures.userBasedRefreshRateFeatures, string.Empty);
    }

    /// <summary>
    /// Stores the eight option sets under "$GLOBAL", the section that GetActiveGlobalConfig and
    /// global reads use. It does not change the loaded user.
    /// </summary>
    private void SetActiveGlobalConfig(ConfigurationFeatures newFeatures)
    {
        configHolder.SaveConfig(newFeatures.appFeatures, "$GLOBAL");
        configHolder.SaveConfig(newFeatures.lockFeatures, "$GLOBAL");
        configHolder.SaveConfig(newFeatures.noLockOnPresenceFeatures, "$GLOBAL");
        configHolder.SaveConfig(newFeatures.wakeFeatures, "$GLOBAL");
        configHolder.SaveConfig(newFeatures.adaptiveDimmingFeatures, "$GLOBAL");
        configHolder.SaveConfig(newFeatures.onlookerDetectionFeatures, "$GLOBAL");
        configHolder.SaveConfig(newFeatures.osHumanPresenceExtensionFeatures.touchPauseScanFeatures, "$GLOBAL");
        configHolder.SaveConfig(newFeatures.osHumanPresenceExtensionFeatures.userBasedRefreshRateFeatures, "$GLOBAL");
    }

    /// <summary>
    /// Normalizes the options, writes them to the given stream and activates them. A Global load
    /// also refreshes the "$GLOBAL" section, so the defaults serve as both active and global
    /// options.
    /// </summary>
    private void SetActiveConfig(ConfigurationFeatures newFeatures, SettingsAccessType settingsAccessType, FileStream targetFileStream, string username)
    {
        newFeatures.Normalize();

        this.fileManipulator.WriteConfigToStream(newFeatures, targetFileStream);

        // Shared set to active!
        this.SetActiveConfig(newFeatures, username);

        // Store global active config
        if (settingsAccessType == SettingsAccessType.Global)
        {
            SetActiveGlobalConfig(newFeatures);
        }
    }

    /// <summary>
    /// Loads the defaults file, writes it back normalized, and installs it as both the active and
    /// the global options, with an empty loaded user. Failures are logged and not rethrown, so
    /// callers cannot tell that it failed.
    /// </summary>
    public async Task SetActiveConfigFromDefaults()
    {
        await this.configSubsystemLock.WaitAsync();

        try
        {
            var config = default(ConfigurationFeatures);
            using (var configStream = fileManager.GetDefaultStream().Stream)
            {
                config = this.fileManipulator.LoadConfigFromStream(SettingsAccessType.Global, configStream);
            }

            // A second stream is opened for the write-back, because the first has already been
            // read and disposed.
            using (var configStream = fileManager.GetDefaultStream().Stream)
            {
                SetActiveConfig(config, SettingsAccessType.Global, configStream, string.Empty);
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "{ClassName}.{MethodName}() Unable to set config from defaults! Check permissions and locks of CST configuration files. Exception : {Exception}", nameof(ConfigUtility), nameof(SetActiveConfigFromDefaults), e);
        }
        finally
        {
            this.configSubsystemLock.Release();
        }

        return;
    }

    public async Task SetActiveConfigFromUser(string username)
    {
        await this.configSubsystemLock.WaitAsync();

        try
        { 
            SetActiveConfigFromUserNoLock(username);
        }
        finally
        {
            this.configSubsystemLock.Release();
        }
    }

    /// <summary>
    /// This version is for callers that already hold the lock; the semaphore holds one count and is
    /// not re-entrant, so taking it again would deadlock.
    /// </summary>
    private void SetActiveConfigFromUserNoLock(string username)
    {
        // Null or empty names are refused before any file is opened.
        if (string.IsNullOrEmpty(username))
        {
            this.logger.LogError("ConfigUtility.SetActiveConfigFromUser() Config requested for blank user name");
            throw new Exception("Config requested for blank user name");
        }

        // Load config from user file
        var config = default(ConfigurationFeatures);
        using (var configStream = fileManager.GetUserStream(username).Stream)
        {
            config = this.fileManipulator.LoadConfigFromStream(SettingsAccessType.Local, configStream);
        }

        // Apply config to runtime
        using (var configStream = fileManager.GetUserStream(username).Stream)
        {
            // The user's file is rewritten with its normalized form at the same time as it is
            // loaded into the holder.
            SetActiveConfig(config, SettingsAccessType.Local, configStream, username);
        }
    }

    /// <summary>
    /// Uses the same mode and active-user checks as SetOption. Every exception inside the lock is
    /// logged and rethrown. The result is the FeatureSetting of the requested feature, returned as
    /// an object.
    /// </summary>
    public async Task<object> GetOptions(string requestorUsername, FeatureType featureType, SettingsAccessType settingsMode)
    {
        this.logger.LogTrace($"{nameof(ConfigUtility)}.{nameof(GetOptions)}() GetOptions request for feature {featureType}, mode {settingsMode}.");

        if (settingsMode == SettingsAccessType.Reserved)
        {
            throw new Exception("Cannot use reserved mode!");
        }
        else if (settingsMode == SettingsAccessType.Global)
        {
            if (!this.userUtility.IsGlobalModeUser(requestorUsername))
            {
                throw new Exception("User not authorized for global mode!");
            }
        }

        object features = null;
        await this.configSubsystemLock.WaitAsync();

        try
        {
            // Check that the requesting user corresponds to the active user
            (var activeUser, var isActiveUser) = this.userUtility.IsLocalModeUser(requestorUsername);

            if (settingsMode == SettingsAccessType.Local && string.IsNullOrEmpty(activeUser))
            {
                throw new Exception("Cannot determine active user!");
            }
            else if (settingsMode == SettingsAccessType.Local && !isActiveUser)
            {
                throw new Exception("Cannot get user-level options for inactive users!");
            }

            // Config is not loaded for this user
            if (this.loadedConfigUser != activeUser)
            {
                // This runs in Global mode too. If activeUser equals the loaded user, as when both
                // are empty after defaults, no reload happens; if it differs and is empty or null,
                // the reload throws.
                this.SetActiveConfigFromUserNoLock(activeUser);
            }

            // Global reads take the "$GLOBAL" section, whichever user is loaded.
            features = GetFeatureOptions(featureType, settingsMode);
        }
        catch (Exception e)
        {
            logger.LogError($"{nameof(ConfigUtility)}.{nameof(GetOptions)}() Error handling GetOptions call: {e}.");
            throw;
        }
        finally
        {
            this.configSubsystemLock.Release();
        }

        return features;
    }

    private FeatureSetting GetFeatureOptions(FeatureType featureType, SettingsAccessType settingsMode)
    {
        ConfigurationFeatures currentFeatures;

        // At this point, user settings are loaded into memory
        if (settingsMode == SettingsAccessType.Local)
        {
            currentFeatures = GetActiveConfig();
        }
        else if (settingsMode == SettingsAccessType.Global) // "Global" mode
        {
            currentFeatures = GetActiveGlobalConfig();
        }
        else
        {
            throw new ArgumentException("Invalid mode for accessing settings!", nameof(settingsMode));
        }

        return ExtractFeatureSettings(featureType, currentFeatures);
    }

    /// <summary>
    /// Converts one feature's options into the client-facing setting. An unknown type throws an
    /// ErrorException marked as feature not found.
    /// </summary>
    private static FeatureSetting ExtractFeatureSettings(FeatureType featureType, ConfigurationFeatures userFeatures)
    {
        switch (featureType)
        {
            case FeatureType.WalkAwayLock:
                return userFeatures.lockFeatures.AsClientFeatureSetting();
            case FeatureType.WakeOnApproach:
                return userFeatures.wakeFeatures.AsClientFeatureSetting();
            case FeatureType.NoLockOnPresence:
                return userFeatures.noLockOnPresenceFeatures.AsClientFeatureSetting();
            case FeatureType.AdaptiveDimming:
                return userFeatures.adaptiveDimmingFeatures.AsClientFeatureSetting();
            case FeatureType.OnlookerDetection:
                return userFeatures.onlookerDetectionFeatures.AsClientFeatureSetting();
            case FeatureType.Application:
                return userFeatures.appFeatures.AsClientFeatureSetting();
            case FeatureType.TouchPauseScan:
                return userFeatures.osHumanPresenceExtensionFeatures.touchPauseScanFeatures.AsClientFeatureSetting();
            case FeatureType.UserBasedRefreshRate:
                return userFeatures.osHumanPresenceExtensionFeatures.userBasedRefreshRateFeatures.AsClientFeatureSetting();
            default:
                throw new ErrorException(new Error { ErrorType = ErrorType.IAL_FeatureNotFoundException, Description = $"Feature {featureType} does not exist!" });
        }
    }

    private ConfigurationFeatures AggregateConfigFromProviders(string section)
    {
        // Each section is cloned so that callers can edit the result freely; the holder changes
        // only when SetActiveConfig or SetActiveGlobalConfig saves the edited set.
        var appFeatures = (AppOptions)this.configHolder.GetConfig<AppOptions>(section).Clone();
        var lockFeatures = (WalkAwayLockFeature.Options)this.configHolder.GetConfig<WalkAwayLockFeature.Options>(section).Clone();
        var noLockOnPresenceFeatures = (NoLockOnPresenceFeature.Options)this.configHolder.GetConfig<NoLockOnPresenceFeature.Options>(section).Clone();
        var wakeFeatures = (WakeOnApproachFeature.Options)this.configHolder.GetConfig<WakeOnApproachFeature.Options>(section).Clone();
        var adaptiveDimmingFeatures = (AdaptiveDimmingFeature.Options)this.configHolder.GetConfig<AdaptiveDimmingFeature.Options>(section).Clone();
        var onlookerDetectionFeatures = (OnlookerDetectionFeature.Options)this.configHolder.GetConfig<OnlookerDetectionFeature.Options>(section).Clone();
        var touchPauseScanFeatures = (TouchPauseScanFeature.Options)this.configHolder.GetConfig<TouchPauseScanFeature.Options>(section).Clone();
        var adaptiveRefreshRateFeatures = (AdaptiveRefreshRateFeature.Options)this.configHolder.GetConfig<AdaptiveRefreshRateFeature.Options>(section).Clone();

        // All settings need to exist
        var aggregateConfigFromProviders = new ConfigurationFeatures
        {
            lockFeatures = lockFeatures,
            wakeFeatures = wakeFeatures,
            appFeatures = appFeatures,
            noLockOnPresenceFeatures = noLockOnPresenceFeatures,
            adaptiveDimmingFeatures = adaptiveDimmingFeatures,
            onlookerDetectionFeatures = onlookerDetectionFeatures,
            osHumanPresenceExtensionFeatures = new OsHumanPresenceExtensionOptions.Options
            {
                touchPauseScanFeatures = touchPauseScanFeatures,
                userBasedRefreshRateFeatures = adaptiveRefreshRateFeatures,
            },
        };

        return aggregateConfigFromProviders;
    }

    private ConfigurationFeatures GetActiveConfig()
    {
        return this.AggregateConfigFromProviders(string.Empty);
    }

    private ConfigurationFeatures GetActiveGlobalConfig()
    {
        return this.AggregateConfigFromProviders("$GLOBAL");
    }
}
