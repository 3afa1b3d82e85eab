/*
 * Server side of command execution, acting as the broker's single request handler. ExecuteCommand
 * requests are deserialized, run through IExecuteCommandHandler with the requesting user's name,
 * and answered with an ExecuteCommandResponseMessage that carries either the serialized return
 * value or an error status. Any other request type is answered with an Unimplemented error. If the
 * client disconnects before the reply, the reply is dropped with a trace log.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Intel.Cst.Ipc
{
    internal class CstIpcRequestHandler : WelnoBexIpcRequestHandler, IMessageHandler<UserClientRequestMessage>, IHostedService
    {
        private readonly IMessageBroker messageBroker;
        private readonly IServerMessageProxy messageProxy;
        private readonly ILogger<CstIpcRequestHandler> logger;
        private readonly IExecuteCommandHandler executeCommandHandler;

        /// <summary>
        /// Registration happens in the constructor, so creating a second handler on the same broker
        /// throws.
        /// </summary>
        public CstIpcRequestHandler(ILogger<CstIpcRequestHandler> logger, IMessageBroker messageBroker, IServerMessageProxy messageProxy, IExecuteCommandHandler executeCommandHandler)
        {
            this.logger = logger;
            this.messageBroker = messageBroker;
            // register ourselves to handle request messages
            this.messageBroker.RegisterRequestMessageHandler(this);
            this.messageProxy = messageProxy;
            this.executeCommandHandler = executeCommandHandler;
        }

        public async Task HandleMessageAsync(UserClientRequestMessage request)
        {
            if (request is ExecuteCommandRequestMessage executeCommandMessage)
            {
                await HandleExecuteCommand(executeCommandMessage).ConfigureAwait(false);
            }
            else
            {
                logger.LogDebug($"Received unknown message type {request.GetType()}! Ignoring and reporting failure to client...");

                try
                {
                    // This completes the client's pending call with an error; on the client side,
                    // IpcCaller turns a RequestErrorMessage into Client.ErrorException.
                    await messageProxy.SendMessageAsync(new RequestErrorMessage(request, new Client.Error
                    {
                        ErrorType = Client.ErrorType.Unimplemented,
                        Description = $"Unhandled message type {request.GetType()}"
                    })).ConfigureAwait(false);
                }
                catch (NoConnectionException)
                {
                    logger.LogTrace($"Client {request.SessionId} disconnected, not sending reply.");
                }
            }
        }

        /// <summary>
        /// Every outcome ends in a reply, so the client's call is always answered; errors travel in
        /// the status instead of being thrown.
        /// </summary>
        private async Task HandleExecuteCommand(ExecuteCommandRequestMessage message)
        {
            Client.Error executeCommandError = Client.Error.None;
            Object returnValue = null;

            try
            {
                // Untyped deserialization: the handler gets whatever Json.NET produces for the
                // input, such as a JObject for a JSON object or a primitive for a literal.
                var inputValue = JsonConvert.DeserializeObject(message.JsonInputValue);

                returnValue = await executeCommandHandler.ExecuteCommand(message.RequestorUsername, message.CommandString, inputValue).ConfigureAwait(false);
            }
            catch (JsonSerializationException ex)
            {
                executeCommandError = new Client.Error
                {
                    ErrorType = Client.ErrorType.ExecuteCommandError,
                    Description = $"Unable to deserialize input value due to exception {ex}"

                };
            }
            catch (Client.ErrorException ex)
            {
                // Structured errors from the command handler are sent back unchanged.
                executeCommandError = ex.ErrorObject;
            }
            catch (Exception ex)
            {
                executeCommandError = new Client.Error
                {
                    ErrorType = Client.ErrorType.ExecuteCommandError,
                    Description = $"Unable to process request due to exception {ex}"
                };
            }

            // send message to the bound client
            try
            {
                // On error, returnValue is still null, so the reply carries the JSON text "null"
                // next to the error status.
                await messageProxy.SendMessageAsync(new ExecuteCommandResponseMessage(message, 
                    executeCommandError, JsonConvert.SerializeObject(returnValue))).ConfigureAwait(false);

            }
            catch (NoConnectionException)
            {
                logger.LogTrace($"Client {message.SessionId} disconnected, not sending reply.");
            }
        }

        /// <summary>
        /// These lifecycle hooks do nothing; the handler starts receiving requests as soon as its
        /// constructor registers it with the broker.
        /// </summary>
        public Task StartAsync(System.Threading.CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task StopAsync(System.Threading.CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
