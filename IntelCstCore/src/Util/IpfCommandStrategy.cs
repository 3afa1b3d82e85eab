using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using static Intel.Ipf.CoreLib.IpfConstants;

namespace Intel.Cst.Core.Util;

/// <summary>
/// A representation of the dynamic commands being called across CSTCore.
/// </summary>
/// <typeparam name="TReq">Request model type.</typeparam>
/// <typeparam name="TRsp">Response model type.</typeparam>
internal class IpfCommandConfiguration<TReq, TRsp>
{
    public string CommandName { get; private init; }
    public IpfCoreCommandConfiguration<TReq, TRsp> IpfCoreCommandConfiguration { get; private init; }
    public IpfEfCommandConfiguration<TReq, TRsp> IpfEfCommandConfiguration { get; private init; }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="commandName">Name of the command</param>
    /// <param name="ipfCoreCommandConfiguration">IPF-Core configuration of the command</param>
    /// <param name="ipfEfCommandConfiguration">IPF-EF configuration of the command</param>
    public IpfCommandConfiguration(string name, IpfCoreCommandConfiguration<TReq, TRsp> ipfCoreCommandConfiguration,
        IpfEfCommandConfiguration<TReq, TRsp> ipfEfCommandConfiguration)
    {
        // Whitespace-only names are rejected as well as null or empty ones, yet both cases raise
        // ArgumentNullException rather than ArgumentException.
        if (string.IsNullOrWhiteSpace(name)) {
            throw new ArgumentNullException(nameof(name));
        }
        CommandName = name;
        // Neither configuration is null-checked, so callers can pass null for a framework they do
        // not use.
        this.IpfCoreCommandConfiguration = ipfCoreCommandConfiguration;
        this.IpfEfCommandConfiguration = ipfEfCommandConfiguration;
    }
}

/// <summary>
/// Empty strategy that's used whenever a command should not be executed. Returns an <see cref="RequiredIpfNotAvailableException"/>.
/// </summary>
internal class NotAvailableStrategy<TReq, TRsp> : IIpfCommandStrategy<TReq, TRsp>
{
    /// <summary>
    /// The exception is placed inside the returned task rather than thrown, so callers only see it
    /// when they await the result.
    /// </summary>
    public Task<TRsp> ExecuteCommand(TReq inputData) =>
        Task.FromException<TRsp>(new RequiredIpfNotAvailableException());
}
