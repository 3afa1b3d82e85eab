/*
 * Routes IPC commands to async handler functions that were registered by command string.
 * RegisterHandler adds each non-empty command string once to a shared concurrent map.
 * ExecuteCommand first asks IUserUtility whether the requesting user may make requests at all. It
 * then looks up the command and awaits the stored function, passing the username and input through
 * unchanged. A command must be registered before it arrives, or the request fails with a
 * DataUnavailable error.
 */
using Intel.Cst.Client;
using Intel.Cst.Core.Conf;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Intel.Cst.Core.IpcHandler
{
    /// <summary>
    /// Executes command server-side
    /// </summary>
    internal class ExecuteCommandHandler : Ipc.IExecuteCommandHandler
    {
        readonly private ILogger<ExecuteCommandHandler> logger;
        /// <summary>
        /// Keyed by the exact command string using the default string comparer, so lookups are
        /// case-sensitive. The map is concurrent so registration and execution may run on different
        /// threads.
        /// </summary>
        readonly private ConcurrentDictionary<string, Func<string, object, Task<object>>> functionMap;
        readonly private IUserUtility userUtility;

        /// <summary>
        /// Constructor for the Execute command handler
        /// </summary>
        /// <param name="logger"></param>
        public ExecuteCommandHandler(ILogger<ExecuteCommandHandler> logger,
                                     IUserUtility userUtility)
        {
            this.logger = logger;
            this.userUtility = userUtility;
            this.functionMap = new ConcurrentDictionary<string, Func<string, object, Task<object>>>();
        }

        /// <summary>
        /// Execute the IPC command once we receive it.
        /// </summary>
        /// <param name="commandString">command</param>
        /// <returns></returns>
        public async Task<object> ExecuteCommand(string requestorUsername, string commandString, object inputData)
        {
            // The user check runs before the lookup, so a disallowed user gets this exception even
            // for an unknown command.
            if (!userUtility.CommandAllowedForUser(requestorUsername))
            {
                throw new System.Exception("Inactive or remote desktop users cannot make service requests!");
            }

            object returnData = null;
            
            logger.LogDebug($"{nameof(ExecuteCommandHandler)}.{nameof(ExecuteCommand)}() Received request to process {commandString}");

            // Whatever the handler returns, including null, is passed back as is, and exceptions
            // from the handler propagate unchanged. A null commandString makes TryGetValue throw
            // ArgumentNullException.
            if (functionMap.TryGetValue(commandString, out Func<string, object, Task<object>> func))
            {
                returnData = await func(requestorUsername, inputData);
            }
            else
            {
                // An unknown command is reported as DataUnavailable, for example "No handle found
                // to process the request for X".
                var error = new Error
                {
                    ErrorType = ErrorType.DataUnavailable,
                    Description = "No handle found to process the request for " + commandString
                };

                throw new ErrorException(error);
            }

            return returnData;
        }

        /// <summary>
        /// Registers the handler internally
        /// </summary>
        /// <param name="commandString"></param>
        /// <param name="functionPtr"></param>
        public void RegisterHandler(string commandString, Func<string, object, Task<object>> functionPtr)
        {
            // Because empty strings are rejected here, an empty command can never be matched at
            // execution time.
            if (functionPtr == null)
            {
                throw new ArgumentException("functionPtr must not be null!", nameof(functionPtr));
            }
            if (string.IsNullOrEmpty(commandString))
            {
                throw new ArgumentException("commandString not valid!", nameof(commandString));
            }

            // TryAdd is atomic, so the first registration for a string wins. Registering "X" a
            // second time throws instead of replacing the first handler.
            if (functionMap.TryAdd(commandString, functionPtr))
            {
                logger.LogDebug($"{nameof(ExecuteCommandHandler)}.{nameof(RegisterHandler)}() Added commandString {commandString}");
            }
            else
            {
                throw new ArgumentException("Command " + commandString + " already exists, cannot re-register.");
            }
        }
    }
}
