/*
 * Wraps a command object as a typed IPC request whose payload is the command's JSON text. The
 * public constructor picks the expected command class from CommandType, serializes the object, and
 * turns any failure into NotSupportedException. IpcCommandReceiver reads CommandType and
 * deserializes the payload back into the same class.
 */
using Newtonsoft.Json;
using System;

namespace Intel.Cst.Ipc
{
    // This class is suppsed to send synchronous message like getting details of processes
    // which are running. It returned the already serialized strings
    class HelperServiceCommandMessage : HelperServiceRequestMessage
    {
        [JsonProperty(Required = Required.Always)]
        public CommandType CommandType { get; private set; }

        [JsonProperty(Required = Required.Always)]
        public string CommandPayload { get; private set; }

        /// <summary>
        /// Takes a payload that is already serialized and stores it as is, without the type check
        /// that the public constructor performs.
        /// </summary>
        protected HelperServiceCommandMessage(
            CommandType commandType,
            string commandPayload
        )
        {
            CommandType = commandType;
            CommandPayload = commandPayload;
        }

        public HelperServiceCommandMessage(CommandType commandType, object command)
        {
            CommandType = commandType;
            string serializedMessage;
            // For example, AppInstalled with new AppIsInstalledCommand("x") gives the payload
            // {"AppName":"x"}; a command of the wrong class makes the cast throw
            // InvalidCastException, which is reported as NotSupportedException.
            switch (commandType)
            {
                case CommandType.AppInstalled:
                    try
                    {
                        serializedMessage = JsonConvert.SerializeObject((AppIsInstalledCommand)command);
                    }
                    catch (Exception ex)
                    {
                        throw new NotSupportedException($"Unable to serialize incoming helper service command: {ex}");
                    }
                    break;
                case CommandType.StopApplicationMonitor:
                    try
                    {
                        serializedMessage = JsonConvert.SerializeObject((StopApplicationMonitorCommand)command);
                    }
                    catch (Exception ex)
                    {
                        throw new NotSupportedException($"Unable to serialize incoming helper service command: {ex}");
                    }
                    break;
                case CommandType.AudioStreamIsActive:
                    try
                    {
                        serializedMessage = JsonConvert.SerializeObject((AudioStreamIsActiveCommand)command);
                    }
                    catch (Exception ex)
                    {
                        throw new NotSupportedException($"Unable to serialize incoming helper service command: {ex}");
                    }
                    break;
                // A CommandType value outside the three cases, such as (CommandType)4, is rejected
                // before any payload is set.
                default:
                    throw new NotSupportedException($"Unsupported helper service command encountered");
            }
            CommandPayload = serializedMessage;
        }
    }
}
