/*
 * Chooses how to subscribe to an IPF event. IPF-EF is used when the event has an EF configuration,
 * the running EF version meets its minimum and the EF path exists. Otherwise the IPF core
 * configuration is used, and if there is none, RequiredIpfNotAvailableException is thrown. For
 * example, an event with an EF minimum of 2.0 on EF 1.5, plus a core configuration, subscribes
 * through core.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Util;

/// <summary>
/// Prefers EF for an event only when it has an EF configuration, the running EF version meets the
/// minimum and the event exists; otherwise it subscribes through IPF core.
/// </summary>
internal class IpfEventStrategyFactory : IIpfEventStrategyFactory
{
    private readonly ILoggerFactory loggerFactory;
    private readonly ILogger<IpfEventStrategyFactory> logger;
    private readonly IEfConnection efConnection;
    private readonly IConnectionUtility coreConnection;

    public IpfEventStrategyFactory(ILoggerFactory loggerFactory, IEfConnection efConnection, IConnectionUtility coreConnection)
    {
        this.loggerFactory = loggerFactory;
        logger = loggerFactory.CreateLogger<IpfEventStrategyFactory>();
        this.efConnection = efConnection;
        this.coreConnection = coreConnection;
    }

    private bool OkToUseEf<T>(IpfEventConfiguration<T> configuration)
    {
        if (configuration.IpfEfEventConfiguration == null)
        {
            return false;
        }

        // Version comparison is by its parts, so 1.10 counts as higher than 1.9.
        var efVersionOk = efConnection.EfVersion >= configuration.IpfEfEventConfiguration.MinimumEfVersion;
        bool efPathOk;
        try
        {
            // EventExists runs even when the version check has already failed, so every
            // EF-configured event is probed and its result appears in the trace below.
            efPathOk = efConnection.EventExists(configuration.IpfEfEventConfiguration.EfSdkEventPath);
        }
        catch (Exception exception)
        {
            // A failing existence probe counts as a missing path and is logged only at trace
            // level, so the factory falls back to core instead of failing.
            efPathOk = false;
            // The log names GetIpfEventStrategy because that public method is the only caller of
            // this private check.
            logger.LogTrace(exception, "{ClassName}.{MethodName}() {EventName} - Exception checking path {PathName}: {Exception}",
                nameof(IpfEventStrategyFactory), nameof(GetIpfEventStrategy), configuration.EventName,
                configuration.IpfEfEventConfiguration.EfSdkEventPath, exception);
        }

        logger.LogTrace("{ClassName}.{MethodName}() {EventName} - EF version OK? {VersionOk} EF path exists? {PathOk}",
            nameof(IpfEventStrategyFactory), nameof(GetIpfEventStrategy), configuration.EventName, efVersionOk, efPathOk);
        return efVersionOk && efPathOk;
    }

    public async Task<IpfEventStrategy> GetIpfEventStrategy<T>(IpfEventConfiguration<T> eventConfiguration, Func<T, Task> handler)
    {
        if (OkToUseEf(eventConfiguration))
        {
            logger.LogDebug("{ClassName}.{MethodName}() Using IPF-EF SDK for {EventName}",
                nameof(IpfEventStrategyFactory), nameof(GetIpfEventStrategy), eventConfiguration.EventName);
            // The EF strategy registers in its constructor, so it needs no async step. Its
            // constructor throws ArgumentNullException for a null handler.
            return new IpfEfEventStrategy<T>(loggerFactory, eventConfiguration.IpfEfEventConfiguration, efConnection, handler);
        }

        if (eventConfiguration.IpfCoreEventConfiguration != null)
        {
            logger.LogDebug("{ClassName}.{MethodName}() Using IPF Core SDK for {EventName}",
                nameof(IpfEventStrategyFactory), nameof(GetIpfEventStrategy), eventConfiguration.EventName);
            // The core path is awaited because its factory method is asynchronous, unlike the EF
            // constructor above.
            return await IpfCoreEventStrategy<T>.CreateAsync(loggerFactory, eventConfiguration.IpfCoreEventConfiguration, coreConnection, handler);
        }

        logger.LogWarning("{ClassName}.{MethodName}() No IPF configuration available for {EventName}",
            nameof(IpfEventStrategyFactory), nameof(GetIpfEventStrategy), eventConfiguration.EventName);
        // Reached only when EF is unusable and no core configuration exists.
        throw new RequiredIpfNotAvailableException();
    }
}
