/*
 * Answers helper service commands. Each HelperServiceCommandMessage is dispatched on its
 * CommandType: its payload is deserialized, the matching ICommandHandler method runs, and a
 * HelperServiceCommandResponseMessage with the request's ID goes back through IMessageProxy. Every
 * response carries Client.Error.None. Malformed payloads and send failures are only logged, so in
 * those cases the caller gets no reply, or the reply is lost.
 */
using Intel.Cst.Client;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace Intel.Cst.Ipc
{
    // This class processes data coming from the CST Service itself
    class IpcCommandReceiver : IMessageHandler<HelperServiceCommandMessage>
    {
        private readonly IMessageBroker messageBroker;
        private readonly IMessageProxy messageProxy;
        private readonly ILogger<IpcCommandReceiver> logger;
        private readonly ICommandHandler commandHandler;

        public IpcCommandReceiver(ILogger<IpcCommandReceiver> logger, IMessageBroker messageBroker, IMessageProxy messageProxy, ICommandHandler commandHandler)
        {
            this.logger = logger;
            this.messageBroker = messageBroker;
            this.messageProxy = messageProxy;
            this.commandHandler = commandHandler;

            // Registration happens in the constructor, so the receiver gets commands as soon as it
            // is created.
            this.messageBroker.RegisterHelperServiceMessageHandler(this);
        }

        public async Task HandleMessageAsync(HelperServiceCommandMessage request)
        {
            CommandType commandType = request.CommandType;
            var error = Client.Error.None;
            if (commandType == CommandType.AppInstalled)
            {
                AppIsInstalledCommand command;
                try
                {
                    // A payload without AppName, or one that is not valid JSON, throws here
                    // because AppName is Required.Always; the command is then skipped with no
                    // response.
                    command = JsonConvert.DeserializeObject<AppIsInstalledCommand>(request.CommandPayload);
                }
                catch (Exception ex)
                {
                    logger.LogError($"Malformed AppIsInstalledCommand ({ex}); Skipping");
                    return;
                }

                var appName = command.AppName;
                // The result is sent as bool.ToString(), so true becomes "True"; an exception from
                // the handler is not caught here.
                bool response = commandHandler.ApplicationIsInstalledForCurrentUser(appName);
                try
                {
                    // Responding back to service
                    await messageProxy.SendMessageAsync(new HelperServiceCommandResponseMessage(request, error, response.ToString())).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    logger.LogError($"Error encountered while sending command response: {ex}");
                }
            }
            else if (commandType == CommandType.StopApplicationMonitor)
            {
                // No payload is read for this command, and the reply is always "True" once the
                // handler returns.
                commandHandler.StopApplicationMonitor();
                try
                {
                    // Responding back to service
                    await messageProxy.SendMessageAsync(new HelperServiceCommandResponseMessage(request, error, true.ToString())).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    logger.LogError($"Error encountered while sending command response: {ex}");
                }
            }
            else if (commandType == CommandType.AudioStreamIsActive)
            {
                bool response;
                try
                {
                    // The payload is parsed only to validate it; the empty command carries no
                    // data, so "{}" is the expected form.
                    JsonConvert.DeserializeObject<AudioStreamIsActiveCommand>(request.CommandPayload);
                }
                catch (Exception ex)
                {
                    logger.LogError($"Malformed AudioStreamIsActiveCommand ({ex}); Skipping");
                    return;
                }

                response = commandHandler.AudioStreamIsActiveForCurrentUser();
                try
                {
                    // Responding back to service
                    await messageProxy.SendMessageAsync(new HelperServiceCommandResponseMessage(request, error, response.ToString())).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    logger.LogError($"Error encountered while sending command response: {ex}");
                }
            }
            else
            {
                // Any other CommandType throws to the caller instead of being answered.
                throw new NotImplementedException();
            }
        }
    }
}
