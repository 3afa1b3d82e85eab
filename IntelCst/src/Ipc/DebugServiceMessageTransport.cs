/*
 * Runs an admin-only, single-connection server pipe with no handshake, and serves only when a
 * registry value enables it. The constructor reads the registry once, so the setting holds for the
 * object's lifetime. ExecuteAsync then either runs the base pipe server or simply waits for
 * shutdown, which keeps the hosted service quiet when the pipe is off.
 */
using System;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Ipc
{
    /// <summary>
    /// Transport used to talk to the extended timer service.
    /// </summary>
    class DebugServiceMessageTransport : NamedPipeServerMessageTransport<DebugServiceMessageTransport>
    {
        private readonly ILogger<NamedPipeServerMessageTransport<DebugServiceMessageTransport>> logger;
        private readonly bool debugModeEnabled;

        public 
          DebugServiceMessageTransport(ILogger<NamedPipeServerMessageTransport<DebugServiceMessageTransport>> logger, 
          IMessageBroker messageBroker, IMessageSerializer serializer, INamedPipeServerStreamFactory pipeFactory, IPipeServerFactory pipeServerFactory, IIpcRegistry registry)
          : base(logger, messageBroker, serializer, pipeFactory, pipeServerFactory, new NoOpHandshake(), 5 * 60 * 1000)
        {
            this.logger = logger;
            // Checked once at construction, so a later change to the registry value has no effect
            // on this instance.
            debugModeEnabled = IsDebugModeActive(registry);
        }

        internal override int MaxPipeConnections => 1;

        internal override int MaxRetries => 1;

        internal override int RetryDelayInMilliseconds => 300;

        internal override string IpcPipeName => "IntelCstServiceTimerPipe";

        private static bool IsDebugModeActive(IIpcRegistry registry)
        {
            // Only the presence of the value matters: any non-null result enables the pipe,
            // whatever its content.
            return registry.GetRegistryValue("EnableCstTimerPipe") != null;
        }

        protected override bool IsAdminOnly()
        {
            return true;
        }

        protected async override System.Threading.Tasks.Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // Don't generate the error that this pipe server has stopped when debug mode is not active
                if (debugModeEnabled)
                {
                    logger.LogWarning($"{nameof(DebugServiceMessageTransport)}.{nameof(ExecuteAsync)}() Extended timer pipe is active for this session.");
                    await base.ExecuteAsync(stoppingToken);
                }
                else
                {
                    // In disabled mode no pipe is opened and the method just waits on the stopping
                    // token.
                    await stoppingToken;
                }
            }
            catch (OperationCanceledException)
            {
                // The token has had cancellation requested
                if (debugModeEnabled)
                {
                    logger.LogTrace($"{nameof(DebugServiceMessageTransport)}.{nameof(ExecuteAsync)}() shutting down.");
                }

            }
            catch (Exception e)
            {
                {
                    // Any other failure is logged and rethrown, so the hosting infrastructure sees
                    // the fault.
                    logger.LogError($"{nameof(DebugServiceMessageTransport)}.{nameof(ExecuteAsync)}() Task stopped due to exception {e}!");
                    throw;
                }
            }
        }
    }
}
