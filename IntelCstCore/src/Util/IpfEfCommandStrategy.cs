/*
 * Base class for the EF strategies. Subclasses implement the synchronous Execute, and
 * ExecuteCommand runs it on the thread pool through Task.Run to satisfy the asynchronous strategy
 * interface. The logger, EF connection and configuration are stored once and shared with
 * subclasses as protected fields.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Intel.Cst.Core.Util
{
    internal abstract class IpfEfCommandStrategy<TD, TR> : IIpfCommandStrategy<TD, TR>
    {
        protected readonly ILogger<IpfEfCommandStrategy<TD, TR>> logger;
        protected readonly IEfConnection connectionUtility;
        protected readonly IpfEfCommandConfiguration<TD, TR> commandConfiguration;

        protected IpfEfCommandStrategy(ILoggerFactory loggerFactory, IpfEfCommandConfiguration<TD, TR> commandConfiguration, IEfConnection connectionUtility)
        {
            logger = loggerFactory.CreateLogger<IpfEfCommandStrategy<TD, TR>>();
            this.connectionUtility = connectionUtility;
            this.commandConfiguration = commandConfiguration;
        }

        public Task<TR> ExecuteCommand(TD inputData)
        {
            // Any exception thrown by Execute is captured in the returned task and surfaces when
            // the task is awaited.
            return Task.Run(() => Execute(inputData));
        }


        protected abstract TR Execute(TD inputData);
    }
}
