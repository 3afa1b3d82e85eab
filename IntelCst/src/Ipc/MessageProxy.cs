/*
 * Client-side proxy that passes sends and connection checks unchanged to the transport chosen by
 * its type parameter, adding no checks of its own.
 */
using System.Threading.Tasks;

namespace Intel.Cst.Ipc
{
    internal class MessageProxy<T> : IMessageProxy
    {
        private readonly IMessageTransport<T> messageTransport;

        public MessageProxy(IMessageTransport<T> messageTransport)
        {
            this.messageTransport = messageTransport;
        }

        public Task SendMessageAsync(BaseMessage theMessage)
        {
            return messageTransport.SendMessageAsync(theMessage);
        }

        public void CheckConnection()
        {
            messageTransport.CheckConnection();
        }
    }
}
