/*
 * A factory turns an IpfCommandConfiguration typed by input TD and result TR into a strategy. The
 * strategy's ExecuteCommand takes a TD and asynchronously yields a TR.
 */
using IpfCoreLib = Intel.Ipf.CoreLib;
using System.Threading.Tasks;
using System.Dynamic;
using Microsoft.Extensions.Logging;
using Intel.Cst.Core.Util.Ipf;

namespace Intel.Cst.Core.Util
{
    #region INTERFACES

    internal interface IIpfCommandStrategyFactory
    {
        IIpfCommandStrategy<TD, TR> GetIpfCommandStrategy<TD, TR>(IpfCommandConfiguration<TD, TR> commandConfiguration);
    }

    internal interface IIpfCommandStrategy<in TD, TR>
    {
        Task<TR> ExecuteCommand(TD inputData);
    }

    #endregion INTERFACES
}
