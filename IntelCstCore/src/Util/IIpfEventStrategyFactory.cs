/*
 * Builds an IpfEventStrategy asynchronously from an event configuration typed by T and an async
 * handler that takes a T.
 */
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Intel.Cst.Core.Util
{
    #region INTERFACES

    internal interface IIpfEventStrategyFactory
    {
        Task<IpfEventStrategy> GetIpfEventStrategy<T>(IpfEventConfiguration<T> eventConfiguration, Func<T, Task> handler);
    }

    #endregion INTERFACES
}
