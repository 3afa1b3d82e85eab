/*
 * Runs one IPF Core command asynchronously, using the delegates of its configuration.
 * ExecuteCommand derives the command string, output format and input payload from the input, then
 * awaits the connection's call. A return code other than success becomes an IpfException carrying
 * that code, and otherwise the returned data is marshaled into the result. Every failure,
 * including one thrown by the delegates, is logged at trace level and rethrown.
 */
using System;
using System.Threading.Tasks;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Util
{
    internal class IpfCoreCommandStrategy<TD, TR> : IIpfCommandStrategy<TD, TR>
    {
        private readonly ILogger<IpfCoreCommandStrategy<TD, TR>> logger;
        private readonly IConnectionUtility connectionUtility;
        private readonly IpfCoreCommandConfiguration<TD, TR> commandConfiguration;

        public IpfCoreCommandStrategy(ILoggerFactory loggerFactory, IpfCoreCommandConfiguration<TD, TR> commandConfiguration, IConnectionUtility connectionUtility)
        {
            logger = loggerFactory.CreateLogger<IpfCoreCommandStrategy<TD, TR>>();
            this.connectionUtility = connectionUtility;
            this.commandConfiguration = commandConfiguration;
        }

        public async Task<TR> ExecuteCommand(TD inputData)
        {
            // This is declared outside the try so the catch block can log it. It stays null when
            // the command supplier itself throws, which is why the log falls back to fixed text.
            string command = null;
            try
            {
                command = commandConfiguration.CoreSdkCommandSupplier(inputData);
                var outputData = commandConfiguration.OutputDataFormat(inputData);
                var commandData = commandConfiguration.InputDataMarshaler(inputData);

                logger.LogTrace("{ClassName}.{MethodName}() Executing command {Command} with data {Data}...",
                    GetType(), nameof(ExecuteCommand), command, inputData);
                var (resultData, returnCode) =
                    await connectionUtility.ExecuteCommand(command, commandData, outputData);
                if (returnCode != ReturnCode.CommandSuccess)
                {
                    // The return code is cast to long and stored in the exception, so the numeric
                    // code travels with it to the caller.
                    throw new IpfException($"Failed to run command {command} because of error {returnCode}!", (long)returnCode);
                }

                return commandConfiguration.OutputDataMarshaler(inputData, resultData);
            }
            catch (Exception exception)
            {
                logger.LogTrace(exception, "{ClassName}.{MethodName}() Unable to execute command {Command}! Exception: {Exception}", 
                    nameof(IpfCoreCommandStrategy<TD, TR>),
                    nameof(ExecuteCommand), command ?? "due to error parsing input data", exception);
                throw;
            }
        }
    }
}
