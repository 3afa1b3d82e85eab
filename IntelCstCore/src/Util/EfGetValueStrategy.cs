/*
 * Reads the value at the configured EF path and hands the resulting token, together with the
 * original input, to the output marshaler to build the result. Like GetNode, this sends no payload
 * and uses no command name. Any exception is logged at trace level and rethrown unchanged.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;

namespace Intel.Cst.Core.Util
{
    internal sealed class EfGetValueStrategy<TD, TR> : IpfEfCommandStrategy<TD, TR>
    {
        protected override TR Execute(TD inputData)
        {
            try
            {
                logger.LogTrace("{ClassName}.{MethodName}() Getting value {Path}",
                    GetType(), nameof(ExecuteCommand), commandConfiguration.EfSdkCommandPath);

                // The configured path is the only argument, and inputData reaches only the
                // marshaler below.
                JToken output = connectionUtility.GetValue(commandConfiguration.EfSdkCommandPath);
                return commandConfiguration.OutputDataMarshaler(inputData, output);
            }
            catch (Exception exception)
            {
                logger.LogTrace(exception, "{ClassName}.{MethodName}() Unable to get value {Path} - {Exception}",
                    GetType(), nameof(ExecuteCommand), commandConfiguration.EfSdkCommandPath, exception);
                throw;
            }
        }

        public EfGetValueStrategy(ILoggerFactory loggerFactory, IpfEfCommandConfiguration<TD, TR> commandConfiguration, IEfConnection connectionUtility)
            : base(loggerFactory, commandConfiguration, connectionUtility)
        {
        }
    }
}
