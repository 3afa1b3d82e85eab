using Intel.Cst.Ipc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Intel.Cst.Client
{
    /// <summary>
    /// This class represents the link between the customer client (app) and the WELNOBEX backend
    /// </summary>
    public class ClientBackendLink : IDisposable
    {
        /// <summary>
        /// Pause in milliseconds between attempts in ExecuteWithResiliency; with the default of 5
        /// tries a dead connection costs about four pauses, roughly one second, before the call
        /// fails.
        /// </summary>
        private const int RETRY_DELAY = 250;
        private readonly IFeatureCallback callback;
        private readonly WelnoBexIpcClient ipcClient;
        private CstClientServiceManager serviceManager;
        private IClientMessageTransport<NamedPipeAppMessageTransport> messageTransport;
        private Dictionary<FeatureType, MethodInfo> settingsBinder;
        private Microsoft.Extensions.Logging.ILogger logger;
        /// <summary>
        /// Upper bound on attempts per command, counting the first one; a value of 0 still allows
        /// exactly one attempt because the retry loop checks its condition only after the first
        /// pass.
        /// </summary>
        private readonly uint maxRetries;

        #region Dispose pattern
        private bool disposedValue = false;

        /// <summary>
        /// Creates a new ClientBackendLink object which may be used to communicate with the WELNOBEX backend.
        /// WELNOBEX is a platform agnostic solution architecture. For the purposes of the API, this means that the backend could
        /// be a stand-alone service or embedded in another process, etc. The Intel.Cst library provides a number of abstractions
        /// to simplify or unify client integrations with regards to logging, communications with the backend, configuration, lifecycle, etc.
        /// In a perfect world: clients only deal with events and features in this platform agnostic way - the ACTUAL method of implementation
        /// is not that important (well it is, but should be from an operations perspective - not an integration perspective)
        /// </summary>
        /// <param name="callback">Implementation of the feature callback (to handle runtime events)</param>
        public ClientBackendLink(IFeatureCallback callback, ClientBackendLinkOptions options = null)
        {
            // A null options object falls back to five attempts, so callers may omit it.
            if (options == null)
                options = new ClientBackendLinkOptions(maxRetries: 5);
            maxRetries = options.MaxRetries;
            this.callback = callback;
            // The service manager owns the DI container, the transport and the logger; everything
            // below is taken from it, so it must be built first.
            serviceManager = new CstClientServiceManager(callback);

            messageTransport = serviceManager.UserClientMessageTransport;
            // Subscribed before the background tasks start so the first connect or disconnect
            // event is not lost.
            messageTransport.OnIpcConnectionChange += HandleIpcConnectionChange;

            ipcClient = serviceManager.IpcClient;
            logger = serviceManager.logger;

            // Built before any command can run, because GetOptions looks up this table and throws
            // on a missing key.
            InitSettingsBinder();
            // Started last, once the handler and the binder exist; starting earlier could raise
            // connection events against a half-built object.
            serviceManager.StartBackgroundTasks();
        }


        /// <summary>
        /// Constructor for unit testing.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="callback"></param>
        /// <param name="ipcClient"></param>
        /// <param name="options"></param>
        /// <param name="messageTransport"></param>
        internal ClientBackendLink(Microsoft.Extensions.Logging.ILogger logger, IFeatureCallback callback,
            WelnoBexIpcClient ipcClient, ClientBackendLinkOptions options, IClientMessageTransport<NamedPipeAppMessageTransport> messageTransport)
        {
            // Same default as the public constructor; this path skips the service manager, so
            // Dispose has no manager to release and only unhooks the handler.
            if (options == null)
                options = new ClientBackendLinkOptions(maxRetries: 5);
            this.logger = logger;
            this.callback = callback;
            this.ipcClient = ipcClient;
            this.messageTransport = messageTransport;
            this.messageTransport.OnIpcConnectionChange += HandleIpcConnectionChange;
            maxRetries = options.MaxRetries;
            InitSettingsBinder();
        }

        /// <summary>
        /// Wraps an async call so every failure surfaces as an ErrorException carrying the caller's
        /// ErrorType. An existing ErrorException keeps its object and description but has its type
        /// overwritten; any other exception becomes a new ErrorException whose description is built
        /// by messageFormatter from the exception message.
        /// </summary>
        private async Task ExecuteWithLegacyErrorHandling(Func<Task> method, ErrorType errorType, Func<String, string> messageFormatter)
        {
            try
            {
                await method().ConfigureAwait(false);
            }
            catch (ErrorException e)
            {
                // If the client was communicating with an older SDK, the old SDK can't return the correct
                // status code. This will patch that error. Otherwise, the app needs specialized error checking
                // logic for all the client API calls that can multiple SDK versions
                e.ErrorObject.ErrorType = errorType;
                // Plain rethrow keeps the original stack trace while carrying the patched type.
                throw;
            }
            catch (Exception e)
            {
                string errorDesc = messageFormatter(e.Message);
                Error error = new Error() { ErrorType = errorType, Description = errorDesc };
                logger?.LogError(error.Description);
                logger?.LogDebug($"{errorDesc} {e}");
                throw new ErrorException(error);
            }
        }

        /// <summary>
        /// Value-returning twin of the method above, with the same error mapping rules.
        /// </summary>
        private async Task<T> ExecuteWithLegacyErrorHandling<T>(Func<Task<T>> method, ErrorType errorType, Func<String, string> messageFormatter)
        {
            try
            {
                return await method().ConfigureAwait(false);
            }
            catch (ErrorException e)
            {
                // If the client was communicating with an older SDK, the old SDK can't return the correct
                // status code. This will patch that error. Otherwise, the app needs specialized error checking
                // logic for all the client API calls that can multiple SDK versions
                e.ErrorObject.ErrorType = errorType;
                throw;
            }
            catch (Exception e)
            {
                string errorDesc = messageFormatter(e.Message);
                Error error = new Error() { ErrorType = errorType, Description = errorDesc };
                logger?.LogError(error.Description);
                logger?.LogDebug($"{errorDesc} {e}");
                throw new ErrorException(error);
            }
        }

        #region Feature API
        /// <summary>
        /// Enables a feature via the WELNOBEX client API.
        /// </summary>
        /// <param name="featureType">FeatureType enum</param>
        public void Enable(FeatureType featureType)
        {
            // Synchronous wrapper: blocks on SetOption and never throws ErrorException or other
            // exceptions to the caller; every failure is reported only through callback.OnError as
            // EnableError, and is lost when the callback is null.
            logger?.LogDebug($"Enabling feature {featureType}");
            try
            {
                // The value is sent as the JSON text "true", not a boolean, so the backend
                // receives a serialized string for this property.
                SetOption(featureType, FeatureProperty.FeatureEnabled, JsonConvert.SerializeObject(true)).GetAwaiter().GetResult();
            }
            catch (ErrorException e)
            {
                // If the client was communicating with an older SDK, the old SDK can't return the correct
                // status code. This will patch that error. Otherwise, the app needs specialized error checking
                // logic for all the client API calls that can multiple SDK versions
                e.ErrorObject.ErrorType = ErrorType.EnableError;
                // The ErrorException was already typed SetOptionError by SetOption; it is retyped
                // here so apps see one error type per public operation.
                callback?.OnError(featureType, e.ErrorObject);
            }
            catch (Exception e)
            {
                // Reached for failures outside SetOption's wrapper, such as
                // ObjectDisposedException thrown synchronously from ExecuteCommand.
                Error error = new Error() { ErrorType = ErrorType.EnableError, Description = $"Enable {featureType} error: {e.Message}" };
                callback?.OnError(featureType, error);
                logger?.LogError(error.Description);
                logger?.LogDebug($"Error enabling {featureType}! {e}");
            }
        }

        /// <summary>
        /// Disables a feature via the WELNOBEX client API.
        /// </summary>
        /// <param name="featureType">FeatureType enum</param>
        public void Disable(FeatureType featureType)
        {
            // Mirror of Enable with the value false and DisableError; failures likewise go only to
            // the callback.
            logger?.LogDebug($"Disabling feature {featureType}");
            try
            {
                // Sends the JSON text "false" for the same reason as in Enable.
                SetOption(featureType, FeatureProperty.FeatureEnabled, JsonConvert.SerializeObject(false)).GetAwaiter().GetResult();
            }
            catch (ErrorException e)
            {
                // If the client was communicating with an older SDK, the old SDK can't return the correct
                // status code. This will patch that error. Otherwise, the app needs specialized error checking
                // logic for all the client API calls that can multiple SDK versions
                e.ErrorObject.ErrorType = ErrorType.DisableError;
                callback?.OnError(featureType, e.ErrorObject);
            }
            catch (Exception e)
            {
                Error error = new Error() { ErrorType = ErrorType.DisableError, Description = $"Disable {featureType} error: {e.Message}" };
                callback?.OnError(featureType, error);
                logger?.LogError(error.Description);
                logger?.LogDebug($"Error disabling {featureType}! {e}");
            }
        }
        #endregion

        #region Configuration API

        /// <summary>
        /// Sets the specified feature's property to the requested value via the WELNOBEX client API.
        /// </summary>
        /// <param name="featureType">FeatureType enum</param>
        /// <param name="property">Feature property to set</param>
        /// <param name="propertyValue">Value which will be applied to the specified property</param>
        /// <returns></returns>
        public Task SetOption(FeatureType featureType, FeatureProperty property, object propertyValue, SettingsAccessType settingsMode = SettingsAccessType.LOCAL)
        {
            // Failures arrive as ErrorException typed SetOptionError; the payload keys are the
            // PayloadType enum names, and settingsMode defaults to LOCAL.
            logger?.LogDebug($"Setting {property} for {featureType}");
            return ExecuteWithLegacyErrorHandling(async () =>
            {
                string commandString = CommandType.set_option.ToString();
                var payload = new Dictionary<string, object>
                {
                    { PayloadType.FeatureType.ToString(), featureType },
                    { PayloadType.FeatureProperty.ToString(), property },
                    { PayloadType.PropertyValue.ToString(), propertyValue },
                    { PayloadType.SettingsAccessType.ToString(), settingsMode }
                };

                // The result string is ignored; only success or failure matters here.
                await ExecuteCommand(commandString, payload).ConfigureAwait(false);
            }, ErrorType.SetOptionError, (exceptionMessage) => $"Failed to set option {featureType}.{property}! Error: {exceptionMessage}");
        }

        /// <summary>
        /// Returns typed feature settings via JSON (de)serialization.
        /// </summary>
        /// <param name="featureType">FeatureType enum</param>
        /// <returns></returns>
        public Task<FeatureSetting> GetOptions(FeatureType featureType, SettingsAccessType settingsMode = SettingsAccessType.LOCAL)
        {
            // Deserializes the backend reply into the settings class tied to featureType by its
            // SettingsAttribute. A reply missing a field marked Required.Always makes JsonConvert
            // throw, which surfaces as GetOptionsError.
            logger?.LogDebug($"Getting options for {featureType}");
            return ExecuteWithLegacyErrorHandling<FeatureSetting>(async () =>
            {
                string commandString = CommandType.get_options.ToString();
                var payload = new Dictionary<string, object>
                {
                    { PayloadType.FeatureType.ToString(), featureType },
                    { PayloadType.SettingsAccessType.ToString(), settingsMode }
                };

                var result = await ExecuteCommand(commandString, payload).ConfigureAwait(false);
                // Invokes JsonConvert.DeserializeObject<T>(string) built for this feature's
                // settings class; the static call gets a null target. A featureType missing from
                // the table throws KeyNotFoundException, reported as GetOptionsError.
                return (FeatureSetting)settingsBinder[featureType].Invoke(null, new[] { result });
            }, ErrorType.GetOptionsError, (exceptionMessage) => $"Error getting options for {featureType}! Error: {exceptionMessage}");
        }
        #endregion

        #region Presence Sensing
        /// <summary>
        /// Get human presence status.
        /// </summary>
        /// <param name="presenceType">Denotes in-band or out-of-band presence data</param>
        /// <returns></returns>
        public Task<HumanPresenceStatus> GetHumanPresenceStatus(HumanPresenceStatusType presenceType)
        {
            logger?.LogDebug($"Sending human presence status request for {presenceType}");
            return ExecuteWithLegacyErrorHandling(async () =>
            {
                // Command text is the verb and the request name separated by one space, for
                // example "get_value HUMAN_PRESENCE_STATUS".
                string commandString = CommandType.get_value.ToString() + " " + RequestType.HUMAN_PRESENCE_STATUS.ToString();
                var result = await ExecuteCommand(commandString, presenceType).ConfigureAwait(false);
                return JsonConvert.DeserializeObject<HumanPresenceStatus>(result);
            }, ErrorType.GetHumanPresenceError, (exceptionMessage) => "Failed to get human presence status! Error: " + exceptionMessage);
        }
        #endregion

        #region Feature Capability
        /// <summary>
        /// Gets the requested capability (supported, unsupported, etc) for a given feature.
        /// </summary>
        /// <param name="featureType">Target Feature</param>
        /// <returns></returns>
        public Task<FeatureCapability> GetFeatureCapability(FeatureType featureType)
        {
            logger?.LogDebug($"Sending request for {featureType} capability");
            return ExecuteWithLegacyErrorHandling(async () =>
            {
                string commandString = CommandType.get_value.ToString() + " " + RequestType.FEATURE_CAPABILITY.ToString();

                var result = await ExecuteCommand(commandString, featureType).ConfigureAwait(false);
                return JsonConvert.DeserializeObject<FeatureCapability>(result);

            }, ErrorType.GetFeatureCapabilityError, (exceptionMessage) => $"Failed to get capability for feature {featureType}! Error: {exceptionMessage}");
        }


        /// <summary>
        /// Requests capabilities for every feature at once; the request carries no input data, so
        /// null is sent.
        /// </summary>
        public Task<IDictionary<FeatureType, FeatureCapability>> GetAllFeatureCapabilities()
        {
            logger?.LogDebug("Sending request to get all feature capabilities");
            return ExecuteWithLegacyErrorHandling(async () =>
            {
                string commandString = CommandType.get_value.ToString() + " " + RequestType.ALL_FEATURE_CAPABILITIES.ToString();

                var result = await ExecuteCommand(commandString, null).ConfigureAwait(false);
                return JsonConvert.DeserializeObject<IDictionary<FeatureType, FeatureCapability>>(result);

            }, ErrorType.GetFeatureCapabilityError, (exceptionMessage) => $"Failed to get feature capabilities! Error: {exceptionMessage}");
        }
        #endregion
        #region Misc
        /// <summary>
        /// Informs the backend that the user wishes to snooze Onlooker Detection.
        /// If OnlookerDetection is active and snoozeTime is non-zero, it will stop the feature until the snoozeTime has expired.
        /// Setting snoozeTime to 0 has no meaning. Bottom line, 0 is a no-op.
        /// </summary>
        /// <param name="snoozeTime">Time to suspend OnlookerDetection in milliseconds.</param>
        /// <returns></returns>
        public async Task SnoozeOnlookerDetection(int snoozeTime)
        {
            // Unlike the other calls this one has no legacy wrapper: failures surface raw, as
            // ErrorException from the retry logic or as whatever the IPC client throws.
            logger?.LogDebug($"Sending request to snooze OnlookerDetection for {snoozeTime}ms");
            string commandString = CommandType.set_value.ToString() + " " + RequestType.ONLOOKER_SNOOZE.ToString();
            await this.ExecuteCommand(commandString, snoozeTime).ConfigureAwait(false);
        }

        /// <summary>
        /// Executes a command built out (via string concatenation) of command name followed by space separator followed by the command value
        /// Example: "{CommandType.set_option} {"feature":{"name":"wal", "property":"isenabled", "value":"True"}" ||
        ///          "{RequestType.FEATURE_CAPABILITY}"
        /// </summary>
        /// <param name="commandString">String formatted as a BE defined command</param>
        /// <returns>JSON serialized command result</returns>
        public Task<string> ExecuteCommand(string commandString, object inputData)
        {
            // Checked synchronously before any task is created, so a disposed link throws right
            // away instead of returning a faulted task.
            ThrowIfDisposed();
            return ExecuteWithResiliency(() =>
            {
                return ipcClient.ExecuteCommand(commandString, inputData);
            });
        }
        #endregion

        /// <summary>
        /// Connection events are handed to the app on a pool thread, so a slow or throwing callback
        /// cannot block the transport that raised them; exceptions are only logged.
        /// </summary>
        private void HandleIpcConnectionChange(bool status)
        {
            Task.Run(() =>
            {
                try
                {
                    if (status)
                    {
                        // The SDK version is read at recovery time, so apps can detect a service
                        // that came back with a different version.
                        var connInfo = new CstConnectionInfo()
                        {
                            ServiceSdkVersion = messageTransport.GetServiceSdkVersion()
                        };
                        callback?.OnEvent(FeatureType.APPLICATION, EventType.EVENT_SERVICE_RECOVERED, connInfo);
                    }
                    else
                    {
                        callback?.OnError(FeatureType.APPLICATION, new Error() { ErrorType = ErrorType.ServiceStopped,
                            Description = "Lost connection to WELNOBEX!"});
                    }
                }
                catch (Exception e)
                {
                    logger?.LogError($"Exception on client callback thread during service connection event! {e}");
                }
            });
        }

        /// <summary>
        /// Called internally upon disposal.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                logger?.LogDebug("ClientBackendLink disposed!");
                // Unhooked on both the dispose and the finalizer path so the transport no longer
                // calls into a dead link.
                if (messageTransport != null)
                    messageTransport.OnIpcConnectionChange -= HandleIpcConnectionChange;
                if (disposing)
                {
                    serviceManager?.Dispose();
                    serviceManager = null;
                    // Later calls fail at ThrowIfDisposed before touching these fields, which are
                    // now null.
                    messageTransport = null;
                    logger = null;
                }
                disposedValue = true;
            }
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~ClientBackendLink()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }

        /// <summary>
        /// Delete or set null any resources on disposal. This is automatically called if you don't explicitly call it.
        /// When a ClientBackendLink is disposed, it cannot be reused. A new ClientBackendLink must be created.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);

            // GC SuppressFinalize indicates to the garbage collector that the finalizer has already been called (by Dispose) once.
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Every FeatureType member, aliases included, must carry a SettingsAttribute, otherwise the cast yields null
        /// and reading SettingsClass throws, failing construction. The first generic
        /// JsonConvert.DeserializeObject overload is assumed to be the one taking a single string.
        /// </summary>
        private void InitSettingsBinder()
        {
            settingsBinder = new Dictionary<FeatureType, MethodInfo>();
            foreach (FeatureType featureType in Enum.GetValues(typeof(FeatureType)))
            {
                MemberInfo desribedEnumType = typeof(FeatureType).GetField((Enum.GetName(typeof(FeatureType), featureType)));
                Type settingClassType = ((SettingsAttribute)desribedEnumType.GetCustomAttribute(typeof(SettingsAttribute))).SettingsClass;

                // Indexer, not Add: alias members repeat a value, and each alias names the same class.
                settingsBinder[featureType] =
                       typeof(JsonConvert).GetMethods()
                       .Where(method => method.Name == "DeserializeObject")
                       .Where(method => method.IsGenericMethod)
                       .FirstOrDefault()
                       .MakeGenericMethod(settingClassType);
            }
        }

        /// <summary>
        /// Retries only NoConnectionException and TimeoutException, with RETRY_DELAY between
        /// attempts; any other exception propagates at once. Example: maxRetries 3 gives tries 1, 2
        /// and 3 with two 250 ms waits, and the third failure throws ExecuteCommandError.
        /// </summary>
        private async Task<T> ExecuteWithResiliency<T>(Func<Task<T>> function)
        {
            uint currentTry = 1;
            do
            {
                try
                {
                    return await function().ConfigureAwait(false);
                }
                catch (NoConnectionException e)
                {
                    // Checked before the delay so the last failure throws immediately instead of
                    // waiting one more pause.
                    if (currentTry >= maxRetries)
                    {
                        logger?.LogError($"No connection to WELNOBEX on try {currentTry} - max retries reached.");
                        throw new ErrorException(
                            new Error()
                            {
                                ErrorType = ErrorType.ExecuteCommandError,
                                Description = "No connection to the WELNOBEX service. " + e.Message
                            });
                    }
                }
                catch (TimeoutException e)
                {
                    if (currentTry >= maxRetries)
                    {
                        logger?.LogError($"No connection to WELNOBEX on try {currentTry} - max retries reached.");
                        throw new ErrorException(
                            new Error()
                            {
                                ErrorType = ErrorType.ExecuteCommandError,
                                Description = "No response received from the WELNOBEX service. " + e.Message
                            });
                    }
                }

                // Reached only after a retried failure that was not the last try.
                await Task.Delay(RETRY_DELAY).ConfigureAwait(false);
                currentTry++;
            } while (currentTry <= maxRetries);

            // we should never get here...
            throw new NoConnectionException();
        }

        private void ThrowIfDisposed()
        {
            if (disposedValue)
            {
                throw new ObjectDisposedException("Cannot execute with a disposed connection!");
            }
        }
    }
}
