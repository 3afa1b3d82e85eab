/*
 * Client request naming a command to run, plus optional JSON input for that command.
 */
using Newtonsoft.Json;
using System;

namespace Intel.Cst.Ipc
{
    class ExecuteCommandRequestMessage : UserClientRequestMessage
    {
        // The command to execute.
        [JsonProperty(Required = Required.Always)]
        public string CommandString { get; private set; }

        /// <summary>
        /// JSON input parameters for the command.
        /// </summary>
        [JsonProperty(Required = Required.AllowNull)]
        public string JsonInputValue { get; private set; }

        /// <summary>
        /// Leaves RequestID at the null value set by the base default constructor.
        /// </summary>
        public ExecuteCommandRequestMessage(string commandString, string jsonInputValue)
        {
            this.CommandString = commandString;
            this.JsonInputValue = jsonInputValue;
        }
        
        /// <summary>
        /// Json.NET uses this constructor when deserializing, matching parameters to properties by
        /// name, so the incoming request id is kept.
        /// </summary>
        [JsonConstructor]
        public ExecuteCommandRequestMessage(Int64 requestId, string commandString, string jsonInputValue)
          : base(requestId)
        {
            this.CommandString = commandString;
            this.JsonInputValue = jsonInputValue;

        }
    }
}
