using System;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Ipc
{
    using EventCallback = Action<Client.EventType, Client.FeatureType, ulong, string>;
    using EventCallbackData = Tuple<Action<Client.EventType, Client.FeatureType, ulong, string>, ulong>;

    /// <summary>
    /// Routes incoming event messages to every callback registered for that event type.
    /// </summary>
    internal class IpcEventReceiver : IIpcEventReceiver, IMessageHandler<EventMessage>
    {
        private readonly IMessageBroker messageBroker;
        private readonly ILogger<IpcEventReceiver> logger;

        // using a dictionary of dictionaries because we need fast lookup
        // certain events will likely be registered more than others, so
        // projecting it this way prevents the server from having to iterate over a plethora of possible entries that are guaranteed misses

        private readonly ConcurrentDictionary<Intel.Cst.Client.EventType, ConcurrentDictionary<EventCallbackData, byte>> eventCallbacks
            = new ConcurrentDictionary<Client.EventType, ConcurrentDictionary<EventCallbackData, byte>>();

        public IpcEventReceiver(ILogger<IpcEventReceiver> logger, IMessageBroker messageBroker)
        {
            this.logger = logger;
            this.messageBroker = messageBroker;

            // register ourselves as the handler for event messages
            this.messageBroker.RegisterEventMessageHandler(this);
        }

        /// <summary>
        /// A callback/context pair registered twice is stored once, because the tuple compares by
        /// value and TryAdd ignores duplicates.
        /// </summary>
        public void RegisterEventCallback(Intel.Cst.Client.EventType type, ulong context, EventCallback callback)
        {
            if (!eventCallbacks.TryGetValue(type, out ConcurrentDictionary<EventCallbackData, byte> callbacks))
            {
                callbacks = new ConcurrentDictionary<EventCallbackData, byte>();
                // TryAdd fails if another thread added this type after the TryGetValue miss; that
                // race throws instead of retrying.
                if(!eventCallbacks.TryAdd(type, callbacks))
                    throw new Exception($"Unable to register event callback for event type {type}!");
            }
            // if we are able to fetch callbacks, use that; otherwise we created a new one and just inserted it
            EventCallbackData dataPair = new EventCallbackData(callback, context);
            callbacks.TryAdd(dataPair, 0);
        }

        public async Task HandleMessageAsync(EventMessage request)
        {
            try
            {
                Client.EventType eventType = request.EventType;

                // An event type with no registrations is silently ignored.
                if (eventCallbacks.TryGetValue(eventType, out ConcurrentDictionary<EventCallbackData, byte>  callbacks))
                {
                    // Callbacks run in parallel with no ordering guarantee; an exception in any of
                    // them is logged once for the whole event.
                    await Task.Run(()=>Parallel.ForEach(callbacks,(callbackData)=>callbackData.Key.Item1(eventType,request.FeatureType,callbackData.Key.Item2,request.Payload))).ConfigureAwait(false);
                }

            }
            catch (Exception ex)
            {
                logger.LogError($"Failed to call the callback on event {request} due to error {ex}");
            }
        }
    }
}
