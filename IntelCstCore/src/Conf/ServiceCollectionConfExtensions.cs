/*
 * Registers the configuration services with the dependency injection container. Platform types
 * come first, chosen once by checking whether the OS is Windows; the shared configuration types
 * follow, and ConfigService is added last as a hosted service. Every type is registered as a
 * singleton, so all consumers of an interface within one provider get the same instance.
 */
using Microsoft.Extensions.DependencyInjection;
using Intel.Cst.Core.Conf.PreChecks;
using Intel.Cst.Core.Conf.PreChecks.Windows;
using Intel.Cst.Core.Conf.PreChecks.Linux;
using Intel.Cst.Ipc;
using Intel.Cst.Core.IpcHandler;
using System.Runtime.InteropServices;
using Intel.Cst.Core.Util;
using Intel.Cst.Core.Util.Registry;
using Intel.Cst.Core.Util.PowerConfig;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Conf;

internal static class ServiceCollectionConfExtensions
{
    /// <summary>
    /// Registers configuration dependencies.
    /// </summary>
    public static IServiceCollection AddCstConfigurationManagement(this IServiceCollection services)
    {
        // Register OS-specific dependencies

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // The Windows branch also registers the service-control and terminal-services proxies
            // used by the Windows pre-checks and WindowsUserUtility.
            services.AddSingleton(typeof(IWindowsIdentityHelper), typeof(WindowsIdentityHelper));
            services.AddSingleton(typeof(IRegistryAccessor), typeof(WindowsRegistryAccessor));
            services.AddSingleton(typeof(IFileManager), typeof(WindowsFileManager));
            services.AddSingleton(typeof(IUserUtility), typeof(WindowsUserUtility));
            services.AddSingleton(typeof(IPreCheckFactory), typeof(WindowsPreCheckFactory));
            services.AddSingleton(typeof(IConfigDirectoryManager), typeof(WindowsConfigDirectoryManager));
            services.AddSingleton(typeof(IWindowsTerminalServicesProxy), typeof(WindowsTerminalServicesProxy));
            services.AddSingleton(typeof(IFileOperationHelper), typeof(FileOperationHelper));
            services.AddSingleton(typeof(IWindowsServiceControlManagerProxy), typeof(WindowsServiceControlManagerProxy));
            services.AddSingleton(typeof(IServiceController), typeof(WindowsServiceController));
        }
        else
        {
            // Every non-Windows platform takes this branch. It registers no identity helper, file
            // operation helper or service controller, none of which LinuxPreCheckFactory takes.
            services.AddSingleton(typeof(IRegistryAccessor), typeof(LinuxRegistryAccessor));
            services.AddSingleton(typeof(IFileManager), typeof(LinuxFileManager));
            services.AddSingleton(typeof(IUserUtility), typeof(LinuxUserUtility));
            services.AddSingleton(typeof(IPreCheckFactory), typeof(LinuxPreCheckFactory));
            services.AddSingleton(typeof(IConfigDirectoryManager), typeof(LinuxConfigDirectoryManager));
        }

        // Register shared configuration dependencies
        services.AddSingleton(typeof(IConfigPreChecker), typeof(ConfigPreChecker));
        services.AddSingleton(typeof(IConfigHolder), typeof(ConfigHolder));
        services.AddSingleton(typeof(IExecuteCommandHandler), typeof(ExecuteCommandHandler));
        services.AddSingleton(typeof(IConfigUtility), typeof(ConfigUtility));
        services.AddSingleton(typeof(IConfigFileManipulator), typeof(ConfigFileManipulator));
        services.AddSingleton(typeof(ILinkedFileChecker), typeof(LinkedFileChecker));
        services.AddSingleton(typeof(IPowerConfigProxy), typeof(PowerConfigProxy));
        services.AddSingleton(typeof(IPowerConfigHelper), typeof(PowerConfigHelper));
        // A factory builds FaceIdConfiguration the first time it is requested. It receives
        // whichever IRegistryAccessor the platform branch above registered.
        services.AddSingleton((provider) => { return new FaceIdConfiguration(provider.GetRequiredService<ILoggerFactory>().CreateLogger<FaceIdConfiguration>(), provider.GetRequiredService<IRegistryAccessor>()); });
        // AddHostedService returns the same collection, so the calls can be chained.
        return services.AddHostedService<ConfigService>();
    }

    /// <summary>
    /// Configures the given class as an IConfig.
    /// </summary>
    public static IServiceCollection AddConf<T>(this IServiceCollection services) where T : class, IConfig, new()
    {
        // Each call registers IConfigProvider<T> for one T as a singleton, and T must be a class
        // implementing IConfig with a parameterless constructor. Registering the same T twice
        // leaves two entries, and the container resolves the later one.
        return services.AddSingleton(typeof(IConfigProvider<T>), typeof(ConfigProvider<T>));
    }
}
