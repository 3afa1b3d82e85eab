/*
 * Reads the node at the configured EF path and converts it into the result with the output
 * marshaler, which also receives the original input. No payload or command name is involved,
 * because the GetNode configuration rejects both. Failures are logged at trace level and rethrown.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;

namespace Intel.Cst.Core.Util
{
    internal sealed class EfGetNodeStrategy<TD, TR> : IpfEfCommandStrategy<TD, TR>
    {
        protected override TR Execute(TD inputData)
        {
            try
            {
                logger.LogTrace("{ClassName}.{MethodName}() Getting node {Node}", GetType(), nameof(ExecuteCommand), commandConfiguration.EfSdkCommandPath);

                // Only the path is queried, and the input data is not sent to the connection.
                var output = connectionUtility.GetNode(commandConfiguration.EfSdkCommandPath);
                return commandConfiguration.OutputDataMarshaler(inputData, output);
            }
            catch (Exception exception)
            {
                logger.LogTrace(exception, "{ClassName}.{MethodName}() Unable to get node {Node} - {Exception}",
                    GetType(), nameof(ExecuteCommand), commandConfiguration.EfSdkCommandPath, exception);
                throw;
            }
        }

        public EfGetNodeStrategy(ILoggerFactory loggerFactory, IpfEfCommandConfiguration<TD, TR> commandConfiguration, IEfConnection connectionUtility)
            : base(loggerFactory, commandConfiguration, connectionUtility)
        {
        }
    }
}
