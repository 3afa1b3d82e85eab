using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Intel.Cst.Core.SensorEvent;

// ReSharper disable once CheckNamespace - cannot change the namespace; required for extension
namespace Intel.Cst.Core.EventSource;

/**
 * Helper methods to assist with EventSource configuration/injection.
 */
internal static class ServiceCollectionExtensions
{
    /**
     * Extension method that registers an IEventSource with DI.
     * Both T and IEventSource<TE> will be available to injection.
     */
    public static IServiceCollection RegisterEventSource<T, TE>(this IServiceCollection services)
        where T : class, IEventSource<TE>
        where TE : AbstractSensorEvent
    {
        services.AddSingleton<T>();
        // Resolving through T makes the interface return the same singleton. Mapping the interface
        // directly to T would create a second, separate instance.
        services.AddSingleton<IEventSource<TE>>(serviceProvider => serviceProvider.GetRequiredService<T>());
            
        return services;
    }

    /**
     * Extension method that registers an IOptionalEventSource with DI.
     * Both T, IEventSource<TE> and IOptionalEventSource<TE> will be available to injection.
     */
    public static IServiceCollection RegisterOptionalEventSource<T, TE>(this IServiceCollection services)
        where T : class, IOptionalEventSource<TE>, IEventSource<TE>
        where TE : AbstractSensorEvent
    {
        services.AddSingleton<T>();
        // Both interfaces resolve to the one T singleton, so all three registrations share state.
        services.AddSingleton<IOptionalEventSource<TE>>(serviceProvider => serviceProvider.GetRequiredService<T>());
        services.AddSingleton<IEventSource<TE>>(serviceProvider => serviceProvider.GetRequiredService<T>());
            
        return services;
    }
        
    /**
     * Extension method that registers a hosted IEventSource with DI.
     * In addition to the requirements in RegisterEventSource, T will be available as an IHostedService
     */
    public static IServiceCollection RegisterHostedEventSource<T, TE>(this IServiceCollection services)
        where T : class, IEventSource<TE>, IHostedService
        where TE : AbstractSensorEvent
    {
        // The factory gives the host the same singleton that is injected elsewhere, so the
        // instance that gets started is the one consumers use.
        services.RegisterEventSource<T, TE>().AddHostedService(serviceProvider => serviceProvider.GetRequiredService<T>());
        return services;
    }
}
