/*
 * Client side of the command and event channel. ExecuteCommand checks the connection, sends a
 * JSON-serialized request through the IPC caller, waits for the matching response and returns its
 * raw JSON, turning failures into Client.ErrorException. Events reach CallbackHandler through the
 * event receiver, where the payload is parsed and handed to the application's IFeatureCallback.
 * Feature success and error messages arrive from the message broker and go to the same callback on
 * the thread pool. On the event path, exceptions from the application's callback are logged rather
 * than passed back into the IPC layer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Intel.Cst.Ipc
{
    internal class CstIpcClient : WelnoBexIpcClient, IMessageHandler<FeatureSuccessMessage>, IMessageHandler<FeatureErrorMessage>
    {
        private readonly IIpcCaller ipcCaller;
        private readonly IIpcEventReceiver ipcEventReceiver;
        /// <summary>
        /// Application-supplied sink for events, successes and errors; if it is null, the ?. calls
        /// drop every notification.
        /// </summary>
        private readonly Client.IFeatureCallback callback;
        private readonly ILogger<CstIpcClient> logger;
        private readonly IMessageBroker messageBroker;
        private readonly IMessageProxy messageProxy;

        // Magic number that we tag all callbacks we register via the legacy InitializeLegacyAppCallback pathway.
        // This lets us know when we *shouldn't* have any context!
        private const ulong LEGACY_CALLBACK_MAGIC = 9158614421543960165UL;

        /// <summary>
        /// Constructing a second instance on the same broker throws, because the broker has a
        /// single success slot and a single error slot. One event callback is registered for each
        /// value of Client.EventType, all carrying the legacy marker as context.
        /// </summary>
        public CstIpcClient(ILogger<CstIpcClient> logger, IIpcCaller ipcCaller, IIpcEventReceiver ipcEventReceiver,
            Client.IFeatureCallback callback, IMessageBroker messageBroker, IMessageProxy messageProxy)
        {
            this.ipcCaller = ipcCaller;
            this.ipcEventReceiver = ipcEventReceiver;
            this.messageBroker = messageBroker;
            this.messageProxy = messageProxy;
            this.callback = callback;
            this.logger = logger;

            // Register event callbacks for all event types with magic token.
            // Since we can only tell the Web layer about previously-registered 'Response' callbacks in a
            // static context we have to register these callbacks a bit earlier than normal.
            foreach (Client.EventType type in Enum.GetValues(typeof(Client.EventType)))
                ipcEventReceiver.RegisterEventCallback(type, LEGACY_CALLBACK_MAGIC, CallbackHandler);

            // register ourselves to handle these messages
            this.messageBroker.RegisterFeatureSuccessMessageHandler(this);
            this.messageBroker.RegisterFeatureErrorMessageHandler(this);
        }

        // Wrapper for IIpcEventReceiver's registration method
        private void RegisterEventCallback(Client.EventType type, ulong context, Action<Client.EventType, Client.FeatureType, ulong, string> incomingCallback)
        {
            ipcEventReceiver.RegisterEventCallback(type, context, incomingCallback);
        }

        /// <summary>
        /// Called by the event receiver with the context given at registration, so any context
        /// other than the marker means other code registered this method. Parsing and client
        /// delivery are guarded separately: a payload that fails to parse still leads to OnEvent,
        /// with null event data, and FeatureUnspecified events are not parsed at all.
        /// </summary>
        private void CallbackHandler(Client.EventType eventType, Client.FeatureType featureType, ulong context, string payload)
        {
            if (context != LEGACY_CALLBACK_MAGIC)
            {
                logger.LogWarning(
                    "Someone registered this handler outside of InitializeLegacyAppCallback!");
            }

            object eventData = null;

            try
            {
                if (eventType != Client.EventType.FeatureUnspecified)
                {
                    eventData = EventDataParser.GetEventData(eventType, payload);
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"Unable to parse event payload! Exception: {ex}");
            }

            try
            {
                // Exceptions thrown by the application are logged here so they do not escape into
                // the receiver's parallel dispatch.
                callback?.OnEvent(featureType, eventType, eventData);
            }
            catch (Exception ex)
            {
                logger.LogError($"Unhandled client exception during event [{featureType}, {eventType}, {payload}] callback! Check the client application code: {ex}");
            }
        }

        /// <summary>
        /// Returns the response JSON unparsed, leaving deserialization to the caller. Example:
        /// ExecuteCommand("x", null) sends the input JSON "null", because Json.NET serializes null
        /// that way.
        /// </summary>
        public async Task<string> ExecuteCommand(string commandString, object inputData)
        {
            ExecuteCommandResponseMessage response;

            try
            {
                // We should fast fail here, proxy will give the sub status as well.
                messageProxy.CheckConnection();

                string inputJson = JsonConvert.SerializeObject(inputData);

                ExecuteCommandRequestMessage request = new ExecuteCommandRequestMessage(commandString, inputJson);

                // A response of another type makes this cast throw InvalidCastException, which the
                // general catch below wraps as ExecuteCommandError.
                response = (ExecuteCommandResponseMessage)await ipcCaller.RemoteCall(request, CancellationToken.None).ConfigureAwait(false);
            }
            catch (NoConnectionException)
            {
                throw;
            }
            catch (TimeoutException)
            {
                throw;
            }
            catch (Client.ErrorException)
            {
                throw;
            }
            catch (Exception ex)
            {
                logger.LogError("Error communicating with WELNOBEX service: " + ex);

                throw new Client.ErrorException(new Client.Error
                {
                    ErrorType = Client.ErrorType.ExecuteCommandError,
                    Description = $"Failed to communicate with the WELNOBEX service: {ex}"

                });
            }

            if (response == null)
            {
                throw new Client.ErrorException(new Client.Error
                {
                    ErrorType = Client.ErrorType.ExecuteCommandError,
                    Description = "Null response received"
                });
            }
            
            // The server reports a failed command in the response status, not as a transport
            // error, so a non-None ErrorType is rethrown here with the server's own error object.
            if (response.Status.ErrorType != Client.ErrorType.None)
            {
                throw new Client.ErrorException(response.Status);
            }

            return response.ResponseJson;
        }

        /// <summary>
        /// OnSuccess runs on the thread pool; if it throws, the returned task faults, and the
        /// broker's dispatch logs that fault instead of propagating it.
        /// </summary>
        public async Task HandleMessageAsync(FeatureSuccessMessage message)
        {
            await Task.Run(() => callback?.OnSuccess(message.FeatureType, message.ResponseType)).ConfigureAwait(false);
        }

        public async Task HandleMessageAsync(FeatureErrorMessage message)
        {
            await Task.Run(() => callback?.OnError(message.FeatureType, message.State)).ConfigureAwait(false);
        }
    }
}
