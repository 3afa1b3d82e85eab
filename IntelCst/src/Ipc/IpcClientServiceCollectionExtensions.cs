/*
 * Registers every client-side IPC service as a singleton, so one container shares a single
 * transport, proxy, broker, translator, caller, event receiver and callback. CstIpcClient is the
 * WelnoBexIpcClient that the container resolves.
 */
using Intel.Cst.Client;
using Microsoft.Extensions.DependencyInjection;

namespace Intel.Cst.Ipc
{
    /// <summary>
    /// Registers the client side of the user client pipe.
    /// </summary>
    static class IpcClientServiceCollectionExtensions
    {
        /// <summary>
        /// The transport is one instance behind both transport interfaces, and the translator one
        /// instance behind serializer and deserializer. The callback may be null.
        /// </summary>
        public static IServiceCollection AddIpcClient(this IServiceCollection services, IFeatureCallback callback)
        {
            services.AddSingleton<NamedPipeAppMessageTransport>();
            // Factory lambdas resolve the concrete registration. Registering the interface with
            // its own type would build a second transport with its own state.
            services.AddSingleton<IClientMessageTransport<NamedPipeAppMessageTransport>>(provider => provider.GetRequiredService<NamedPipeAppMessageTransport>());
            services.AddSingleton<IMessageTransport<NamedPipeAppMessageTransport>>(provider => provider.GetRequiredService<NamedPipeAppMessageTransport>());
            services.AddSingleton<IMessageProxy, MessageProxy<NamedPipeAppMessageTransport>>();
            services.AddSingleton<IMessageBroker, MessageBroker>();
            services.AddSingleton<JsonMessageTranslator>();
            services.AddSingleton<IMessageSerializer>(provider => provider.GetRequiredService<JsonMessageTranslator>());
            services.AddSingleton<IMessageDeserializer>(provider => provider.GetRequiredService<JsonMessageTranslator>());
            services.AddSingleton<INamedPipeClientFactory, NamedPipeClientFactory>();
            services.AddSingleton<INamedPipeHelper, NamedPipeHelper>();
            services.AddSingleton<IDelayHelper, DelayHelper>();
            services.AddSingleton<IIpcCaller, IpcCaller>();
            services.AddSingleton<IIpcEventReceiver, IpcEventReceiver>();
            // A factory is used so a null callback is allowed: AddSingleton with an instance
            // throws on null, while this lambda returns the callback as given.
            services.AddSingleton<IFeatureCallback>(_ => callback);
            services.AddSingleton<WelnoBexIpcClient, CstIpcClient>();
            return services;
        }
    }
}
