/*
 * Routes each incoming message to the one handler registered for its category. Each category has a
 * single slot that a Register method fills once; it cannot be replaced or cleared, so a second
 * registration throws. Dispatch tests the categories in a fixed order and picks the first one
 * whose type matches, subclasses included, and whose slot is filled. The handler's task is started
 * but not awaited, and only its faults are observed, by logging. A message that fits no filled
 * slot is dropped with a warning.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Ipc
{
    internal class MessageBroker : IMessageBroker
    {
        /// <summary>
        /// All slots start empty; a message whose slot is empty falls through to later categories
        /// and, if none of those fit, is ignored.
        /// </summary>
        private IMessageHandler<EventMessage> eventMessageHandler = null;
        private IMessageHandler<UserClientRequestMessage> requestMessageHandler = null;
        private IMessageHandler<UserClientResponseMessage> responseMessageHandler = null;
        private IMessageHandler<FeatureSuccessMessage> featureSuccessMessageHandler = null;
        private IMessageHandler<FeatureErrorMessage> featureErrorMessageHandler = null;
        private IMessageHandler<HelperServiceNotificationMessage> helperServiceNotificationMessageHandler = null;
        private IMessageHandler<HelperServiceCommandResponseMessage> helperServiceCommandResponseMessageHandler = null;
        private IMessageHandler<HelperServiceCommandMessage> helperServiceCommandMessageHandler = null;
        private readonly ILogger<MessageBroker> logger;

        public MessageBroker(ILogger<MessageBroker> logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Returns as soon as the handler has been started, not when it finishes, so callers never
        /// see handler failures.
        /// </summary>
        public void HandleIncomingMessage(BaseMessage theMessage)
        {
            DispatchMessage(theMessage);
        }

        /// <summary>
        /// CstIpcRequestHandler fills this slot from its constructor, so building a second one on
        /// the same broker throws here.
        /// </summary>
        public void RegisterRequestMessageHandler(IMessageHandler<UserClientRequestMessage> handler)
        {
            if (null == requestMessageHandler)
            {
                requestMessageHandler = handler;
            }
            else
            {
                throw new Exception("Request message handler already registered!");
            }
        }

        /// <summary>
        /// IpcCaller fills this slot from its constructor.
        /// </summary>
        public void RegisterResponseMessageHandler(IMessageHandler<UserClientResponseMessage> handler)
        {
            if (null == responseMessageHandler)
            {
                responseMessageHandler = handler;
            }
            else
            {
                throw new Exception("Response message handler already registered!");
            }
        }


        /// <summary>
        /// IpcEventReceiver fills this slot from its constructor and fans each event out to its own
        /// callbacks.
        /// </summary>
        public void RegisterEventMessageHandler(IMessageHandler<EventMessage> handler)
        {
            if (null == eventMessageHandler)
            {
                eventMessageHandler = handler;
            }
            else
            {
                throw new Exception("Event message handler already registered!");
            }
        }

        /// <summary>
        /// CstIpcClient fills this slot together with the error slot below.
        /// </summary>
        public void RegisterFeatureSuccessMessageHandler(IMessageHandler<FeatureSuccessMessage> handler)
        {
            if (null == featureSuccessMessageHandler)
            {
                featureSuccessMessageHandler = handler;
            }
            else
            {
                throw new Exception("Event message handler already registered!");
            }
        }
        public void RegisterFeatureErrorMessageHandler(IMessageHandler<FeatureErrorMessage> handler)
        {
            if (null == featureErrorMessageHandler)
            {
                featureErrorMessageHandler = handler;
            }
            else
            {
                throw new Exception("Event message handler already registered!");
            }
        }

        /// <summary>
        /// The three helper service overloads are chosen by the handler's static type; an object
        /// that implements more than one of these handler interfaces must be cast to pick a slot,
        /// or the call is ambiguous.
        /// </summary>
        public void RegisterHelperServiceMessageHandler(IMessageHandler<HelperServiceNotificationMessage> handler)
        {
            if (null == helperServiceNotificationMessageHandler)
            {
                helperServiceNotificationMessageHandler = handler;
            }
            else
            {
                throw new Exception("Helper service notification message handler already registered!");
            }
        }

        public void RegisterHelperServiceMessageHandler(IMessageHandler<HelperServiceCommandResponseMessage> handler)
        {
            if (null == helperServiceCommandResponseMessageHandler)
            {
                helperServiceCommandResponseMessageHandler = handler;
            }
            else
            {
                throw new Exception("Helper service command response message handler already registered!");
            }
        }

        public void RegisterHelperServiceMessageHandler(IMessageHandler<HelperServiceCommandMessage> handler)
        {
            if (null == helperServiceCommandMessageHandler)
            {
                helperServiceCommandMessageHandler = handler;
            }
            else
            {
                throw new Exception("Helper service command message handler already registered!");
            }
        }

        /// <summary>
        /// The order of the tests matters only when a type matches more than one category or a
        /// matching slot is empty, because the first test that passes wins. Example: an
        /// ExecuteCommandResponseMessage goes to responseMessageHandler when that slot is filled;
        /// when it is empty, the later tests run and, if none of them match, the warning below is
        /// logged.
        /// </summary>
        private void DispatchMessage(BaseMessage message)
        {
            Type messageType = message.GetType();
            // null != X is a C# 5.0 or earlier trick to fix the warning that IDE gives us about using a built-in operator overload
#pragma warning disable 253

            // check requests/responses first...
            if (MessageHelper.IsSubclassOrBase(typeof(UserClientRequestMessage), messageType) &&
                null != requestMessageHandler)
            {
                // The task is not awaited; the OnlyOnFaulted continuation logs the fault's
                // message, so a failing handler never throws back into the caller of
                // HandleIncomingMessage, and cancelled tasks are not logged.
                requestMessageHandler.HandleMessageAsync(((UserClientRequestMessage)message)).ContinueWith((ex) => logger?.LogError($"Exception dispatching message: {ex.Exception?.Message}"), TaskContinuationOptions.OnlyOnFaulted);
            }
            else if (MessageHelper.IsSubclassOrBase(typeof(UserClientResponseMessage), messageType) &&
                     null != responseMessageHandler)
            {
                responseMessageHandler.HandleMessageAsync(((UserClientResponseMessage)message)).ContinueWith((ex) => logger?.LogError($"Exception dispatching message: {ex.Exception?.Message}"), TaskContinuationOptions.OnlyOnFaulted);
            }
            else if (MessageHelper.IsSubclassOrBase(typeof(EventMessage), messageType) &&
                     null != eventMessageHandler)
            {
                eventMessageHandler.HandleMessageAsync(((EventMessage) message)).ContinueWith((ex) => logger?.LogError($"Exception dispatching message: {ex.Exception?.Message}"), TaskContinuationOptions.OnlyOnFaulted);
            }
            else if (MessageHelper.IsSubclassOrBase(typeof(FeatureSuccessMessage), messageType) &&
                     null != featureSuccessMessageHandler)
            {
                featureSuccessMessageHandler.HandleMessageAsync(((FeatureSuccessMessage) message)).ContinueWith((ex) => logger?.LogError($"Exception dispatching message: {ex.Exception?.Message}"), TaskContinuationOptions.OnlyOnFaulted);
            }
            else if (MessageHelper.IsSubclassOrBase(typeof(FeatureErrorMessage), messageType) &&
                     null != featureErrorMessageHandler)
            {
                featureErrorMessageHandler.HandleMessageAsync(((FeatureErrorMessage) message)).ContinueWith((ex) => logger?.LogError($"Exception dispatching message: {ex.Exception?.Message}"), TaskContinuationOptions.OnlyOnFaulted);                
            }
            else if (MessageHelper.IsSubclassOrBase(typeof(HelperServiceNotificationMessage), messageType) &&
                     null != helperServiceNotificationMessageHandler)
            {
                helperServiceNotificationMessageHandler.HandleMessageAsync(((HelperServiceNotificationMessage) message)).ContinueWith((ex) => logger?.LogError($"Exception dispatching message: {ex.Exception?.Message}"), TaskContinuationOptions.OnlyOnFaulted);
            }
            else if (MessageHelper.IsSubclassOrBase(typeof(HelperServiceCommandResponseMessage), messageType) &&
                     null != helperServiceCommandResponseMessageHandler)
            {
                helperServiceCommandResponseMessageHandler.HandleMessageAsync(((HelperServiceCommandResponseMessage) message)).ContinueWith((ex) => logger?.LogError($"Exception dispatching message: {ex.Exception?.Message}"), TaskContinuationOptions.OnlyOnFaulted);
            }
            else if (MessageHelper.IsSubclassOrBase(typeof(HelperServiceCommandMessage), messageType) &&
                     null != helperServiceCommandMessageHandler)
            {
                helperServiceCommandMessageHandler.HandleMessageAsync(((HelperServiceCommandMessage) message)).ContinueWith((ex) => logger?.LogError($"Exception dispatching message: {ex.Exception?.Message}"), TaskContinuationOptions.OnlyOnFaulted);
            }
            else
            {
                // Reached for unknown types and for known types whose handler was never
                // registered.
                logger.LogWarning($"No handlers installed for messages of type {messageType}, ignoring...");
            }
#pragma warning restore 253
        }
    }
}
