/*
 * Registers EfConnection as one singleton that is exposed both as IEfConnection and as a hosted
 * service. Consumers and the host therefore share a single instance.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Intel.Cst.Core.Util;

public static class EfServiceProviderExtensions
{
    public static IServiceCollection AddIpfEf(this IServiceCollection services)
    {
        return services.AddSingleton<IEfConnectionFactory, EfConnectionFactory>()
            .AddSingleton<EfConnection>()
            .AddSingleton<IEfConnection>((serviceProvider) => serviceProvider.GetRequiredService<EfConnection>())
            .AddHostedService((serviceProvider) => serviceProvider.GetRequiredService<EfConnection>())
            ;
    }
}
