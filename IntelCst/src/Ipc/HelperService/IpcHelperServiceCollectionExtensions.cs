using Microsoft.Extensions.DependencyInjection;

namespace Intel.Cst.Ipc.HelperService.Ipc
{
    /// <summary>
    /// Registers the helper service's side of the helper pipe.
    /// </summary>
    public static class IpcHelperServiceCollectionExtensions
    {
        /// <summary>
        /// The transport is hosted, so it connects when the host starts; the caller registers the
        /// ICommandHandler that answers the service's commands.
        /// </summary>
        public static IServiceCollection AddIpcHelperService(this IServiceCollection services)
        {
            services.AddSingleton<NamedPipeHelperServiceMessageTransport>();
            services.AddSingleton<IMessageTransport<NamedPipeHelperServiceMessageTransport>>(provider => provider.GetRequiredService<NamedPipeHelperServiceMessageTransport>());
            services.AddHostedService(provider => provider.GetRequiredService<NamedPipeHelperServiceMessageTransport>());
            services.AddSingleton<IMessageProxy, MessageProxy<NamedPipeHelperServiceMessageTransport>>();
            services.AddSingleton<IMessageBroker, MessageBroker>();
            services.AddSingleton<JsonMessageTranslator>();
            services.AddSingleton<IMessageSerializer>(provider => provider.GetRequiredService<JsonMessageTranslator>());
            services.AddSingleton<IMessageDeserializer>(provider => provider.GetRequiredService<JsonMessageTranslator>());
            services.AddSingleton<INamedPipeClientFactory, NamedPipeClientFactory>();
            services.AddSingleton<INamedPipeHelper, NamedPipeHelper>();
            services.AddSingleton<IMessageHandler<HelperServiceCommandMessage>, IpcCommandReceiver>();
            services.AddSingleton<WelnoBexIpcHelperService, CstIpcHelperService>();
            return services;
        }
    }
}
