/*
 * The overload chosen by the message's static type picks the transport. User-client messages use
 * the app pipe transport and go to one session, to one user, or to every client; debug messages
 * use the debug transport; helper commands use the helper service transport. Session-bound
 * request/response messages may go only to their own session, and the broadcast and per-user paths
 * reject them at run time.
 */
using System;
using System.Threading.Tasks;

namespace Intel.Cst.Ipc
{
    /// <summary>
    /// Splits server traffic between the user-client, debug and helper service transports.
    /// </summary>
    internal class ServerMessageProxy : IServerMessageProxy
    {

        private readonly IServerMessageTransport<NamedPipeAppMessageTransport> userClientMessageTransport;
        private readonly IServerMessageTransport<DebugServiceMessageTransport> debugServiceMessageTransport;
        private readonly IServerMessageTransport<NamedPipeHelperServiceMessageTransport> helperServiceMessageTransport;
        
        public ServerMessageProxy(IServerMessageTransport<NamedPipeAppMessageTransport> userClientMessageTransport,
            IServerMessageTransport<DebugServiceMessageTransport> debugServiceMessageTransport,
            IServerMessageTransport<NamedPipeHelperServiceMessageTransport> helperServiceMessageTransport)
        {
            this.userClientMessageTransport = userClientMessageTransport;
            this.debugServiceMessageTransport = debugServiceMessageTransport;
            this.helperServiceMessageTransport = helperServiceMessageTransport;
        }
        
        public async Task SendMessageAsync(UserClientRequestResponseMessage theMessage)
        {
            // A message with no session id is sent with session 0.
            await userClientMessageTransport.SendMessageAsync(theMessage.SessionId ?? 0, theMessage).ConfigureAwait(false);
        }

        public async Task BroadcastMessageAsync(UserClientGenericMessage theMessage)
        {
            // A request/response message answers one client's call, so sending it to every client
            // is refused before anything is written.
            if(MessageHelper.IsSubclassOrBase(typeof(RequestResponseBaseMessage), theMessage.GetType()))
                throw new ArgumentException("Cannot broadcast a session-specific message!");

            await userClientMessageTransport.SendMessageAsync(theMessage).ConfigureAwait(false);
        }

        /// <summary>
        /// Example: CstIpcServer sends feature errors, successes and events through this overload,
        /// addressed by user name rather than by session.
        /// </summary>
        public async Task SendMessageAsync(string username, UserClientGenericMessage theMessage)
        {
            // Defensively keep 'response' messages from being broadcast
            if(MessageHelper.IsSubclassOrBase(typeof(RequestResponseBaseMessage), theMessage.GetType()))
                throw new ArgumentException("Cannot send a session-specific message to all sessions of a user!");
            
            await userClientMessageTransport.SendMessageAsync(username, theMessage).ConfigureAwait(false);
        }

        /// <summary>
        /// CstIpcServer uses this for timer reports, and it catches every failure from here.
        /// </summary>
        public async Task SendMessageAsync(DebugMessage theMessage)
        {
            await debugServiceMessageTransport.SendMessageAsync(theMessage);
        }

        /// <summary>
        /// Commands go to the helper service, which holds the only connection of its pipe.
        /// </summary>
        public async Task SendMessageAsync(HelperServiceCommandMessage theMessage)
        {
            await helperServiceMessageTransport.SendMessageAsync(theMessage).ConfigureAwait(false);
        }
    }
}
