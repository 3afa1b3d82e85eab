/*
 * Background service that owns the active configuration for the process. On start it runs the
 * config pre-checks and makes the defaults active, then registers the "set_option" and
 * "get_options" command handlers and subscribes to user-change events. Each command handler turns
 * a loosely typed request into enum values and hands the work to the config utility. A user change
 * switches the active config to that user's settings, or back to the defaults when no one is
 * logged in or loading fails. On shutdown it unsubscribes from user changes, then rethrows any
 * failure other than cancellation.
 */
using Intel.Cst.Client;
using Intel.Cst.Core.EventSource;
using Intel.Cst.Core.SensorEvent;
using Intel.Cst.Ipc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Core.Conf
{
    /// <summary>
    /// A service to manage user config changes.  This service monitors for 
    /// changes and will update the running config to match state.
    /// </summary>
    internal class ConfigService : BackgroundService
    {
        private readonly ILogger<ConfigService> logger;
        private readonly IEventSource<UserChangeEvent> userChangeEventSource;
        private readonly PreChecks.IConfigPreChecker configPreChecker;
        private readonly IConfigUtility configUtility;
        private readonly IExecuteCommandHandler executeCommandHandler;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigService"/> class
        /// </summary>
        /// <param name="logger">Logger to use with this service</param>
        /// <param name="userChangeEventSource">Event source for active user changes</param>
        /// <param name="configUtility">Controls updating config file states</param>
        /// <param name="executeCommandHandler">Command handler for issuing new commands</param>
        /// <param name="configPreChecker">Class to ensure pre-conditions are satisfied before accepting config changes</param>
        public ConfigService(
            ILogger<ConfigService> logger,
            IEventSource<UserChangeEvent> userChangeEventSource,
            IConfigUtility configUtility,
            IExecuteCommandHandler executeCommandHandler,
            PreChecks.IConfigPreChecker configPreChecker)
        {
            this.logger = logger;
            this.userChangeEventSource = userChangeEventSource;
            this.configUtility = configUtility;
            this.executeCommandHandler = executeCommandHandler;
            this.configPreChecker = configPreChecker;
        }

        private async Task<object?> HandleSetOption(string requestorUsername, object inputObject)
        {
            // The JSON round trip turns the input object, whatever its runtime type, into a
            // string-keyed dictionary keyed by PayloadType member names. A null result throws, a
            // missing key throws KeyNotFoundException from the indexer, and Enum.Parse throws on
            // text that matches no member.
            IDictionary<string, object> request = JsonConvert.DeserializeObject<IDictionary<string, object>>(
                JsonConvert.SerializeObject(inputObject)) ?? throw new ArgumentException("Request must not be null!");

            FeatureType payloadFeature = (FeatureType) Enum.Parse(typeof(FeatureType),
                request[PayloadType.FeatureType.ToString()].ToString() ?? throw new ArgumentException("Feature must be specified!"));
            FeatureProperty payloadSetting = (FeatureProperty) Enum.Parse(typeof(FeatureProperty), 
                request[PayloadType.FeatureProperty.ToString()].ToString() ?? throw new ArgumentException("FeatureProperty must be specified!")); 
            // The value is passed on unparsed, so the config utility decides its type. After the
            // Newtonsoft round trip, integers arrive as long, decimals as double and nested
            // objects as JObject.
            object payloadValue = request[PayloadType.PropertyValue.ToString()];
            SettingsAccessType payloadAccessType = (SettingsAccessType)Enum.Parse(typeof(SettingsAccessType),
                request[PayloadType.SettingsAccessType.ToString()].ToString() ?? throw new ArgumentException("SettingsAccessType must be specified!")); 

            await configUtility.SetOption(requestorUsername, payloadFeature, payloadSetting, payloadValue, payloadAccessType);

            // set_option sends no payload back to the requestor.
            return null;
        }

        private async Task<object?> HandleGetOptions(string requestorUsername, object inputObject)
        {
            IDictionary<string, object> request = JsonConvert.DeserializeObject<IDictionary<string, object>>(
                JsonConvert.SerializeObject(inputObject)) ?? throw new ArgumentException("Request must not be null!");

            FeatureType payloadFeature = (FeatureType) Enum.Parse(typeof(FeatureType),
                request[PayloadType.FeatureType.ToString()].ToString() ?? throw new ArgumentException("Feature must be specified!"));
            SettingsAccessType payloadAccessType = (SettingsAccessType)Enum.Parse(typeof(SettingsAccessType),
                request[PayloadType.SettingsAccessType.ToString()].ToString() ?? throw new ArgumentException("SettingsAccessType must be specified!"));
            
            // Reading options needs only the feature and the access type, so no property or value
            // keys are read here.
            object options = await configUtility.GetOptions(requestorUsername, payloadFeature, payloadAccessType);

            return options;
        }
            
        /// <inheritdoc/>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Holds a failure other than cancellation so that unregistering still runs before the
            // failure is rethrown.
            Exception? finallyException = null;

            logger.LogTrace("ConfigService.ExecuteAsync() started.");

            // This runs outside the try block, so a throwing pre-check ends the service before any
            // handler is registered.
            configPreChecker.PerformConfigPreChecks(); // do pre-checks before actually changing configs

            // Defaults become active before commands or user changes can arrive, so a request
            // never sees an empty config.
            await configUtility.SetActiveConfigFromDefaults();

            try
            {
                // Leaving IpcServer dependent on this service's DI so neither is complete until the other registers
                this.executeCommandHandler.RegisterHandler("set_option", HandleSetOption);
                this.executeCommandHandler.RegisterHandler("get_options", HandleGetOptions); 

                logger.LogTrace("ConfigService.ExecuteAsync() Registered for client commands!");

                await userChangeEventSource.RegisterEventHandler(HandleUserChange);

                // Waits until stoppingToken is cancelled; the resulting OperationCanceledException
                // is swallowed below as a normal stop.
                await Task.Delay(Timeout.Infinite, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // expected on cancellation - continue in method
            }
            catch (Exception e)
            {
                finallyException = e;
            }

            // Reached on both the cancellation path and the failure path.
            await userChangeEventSource.UnregisterEventHandler(HandleUserChange);

            logger.LogTrace("ConfigService.ExecuteAsync() stopped.");

            if (finallyException != null)
            {
                throw finallyException;
            }
        }

        /// <summary>
        /// An async void event handler has no caller to observe its exceptions, so every failure is
        /// caught and logged inside.
        /// </summary>
        private async void HandleUserChange(object? sender, UserChangeEvent? userChangeEvent)
        {
            if (userChangeEvent == null)
            {
                return;
            }

            try 
            {
                this.logger.LogTrace("ConfigService.HandleUserChange() started.");

                // <null> means no one is logged in
                if (String.IsNullOrEmpty(userChangeEvent.newUser))
                {
                    await configUtility.SetActiveConfigFromDefaults();
                }
                else
                {
                    try
                    {
                        // If loading the user's settings throws, the catch below falls back to the
                        // defaults. If the defaults also fail, the outer catch logs the error and
                        // leaves the current config in place.
                        await configUtility.SetActiveConfigFromUser(userChangeEvent.newUser);
                    }
                    catch (Exception e)
                    {
                        // if there is an error loading the new user config we need to reset to defaults
                        this.logger.LogError(e, "{ClassName}.{MethodName}() Error loading user config! Attempting to load defaults... {Exception}", nameof(ConfigService), nameof(HandleUserChange), e);
                        await configUtility.SetActiveConfigFromDefaults();
                    }
                }

                this.logger.LogTrace("ConfigService.HandleUserChange() finished.");
            }
            catch (Exception e)
            {
                this.logger.LogError(e, "{ClassName}.{MethodName}() Error handling user change! Not changing config. {Exception}", nameof(ConfigService), nameof(HandleUserChange), e);
            }
        }
    }
}
