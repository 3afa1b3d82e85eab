/*
 * Runs a configured EF command synchronously. The input is marshaled into a JSON object and sent
 * through the EF connection to the configured path. The returned token and the original input are
 * then turned into the result. Any failure is logged at trace level and rethrown unchanged.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;

namespace Intel.Cst.Core.Util
{
    internal sealed class EfExecuteCommandStrategy<TD, TR> : IpfEfCommandStrategy<TD, TR>
    {
        /// <summary>
        /// The base class's ExecuteCommand calls this on a thread-pool thread, so the blocking
        /// connection call here does not hold up the awaiting caller.
        /// </summary>
        protected override TR Execute(TD inputData)
        {
            try
            {
                logger.LogTrace("{ClassName}.{MethodName}() Executing command {Command} with data {Data}...",
                    GetType(), nameof(ExecuteCommand), commandConfiguration.EfSdkCommandPath, inputData);

                var output = connectionUtility.ExecuteCommand(commandConfiguration.EfSdkCommandPath,
                    commandConfiguration.InputDataMarshaler(inputData));
                return commandConfiguration.OutputDataMarshaler(inputData, output);
            }
            catch (Exception exception)
            {
                logger.LogTrace(exception, "{ClassName}.{MethodName}() Unable to execute command {Command} - {Exception}",
                    GetType(), nameof(ExecuteCommand), commandConfiguration.EfSdkCommandPath, exception);
                // A bare throw keeps the original stack trace, so the awaiting caller sees the
                // connection's exception itself.
                throw;
            }
        }

        public EfExecuteCommandStrategy(ILoggerFactory loggerFactory, IpfEfCommandConfiguration<TD, TR> commandConfiguration, IEfConnection connectionUtility) 
            : base(loggerFactory, commandConfiguration, connectionUtility)
        {
        }
    }
}
