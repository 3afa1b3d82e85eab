/*
 * Abstract base for helper service messages, adding nothing to BaseMessage.
 */
namespace Intel.Cst.Ipc
{
    abstract class HelperServiceGenericMessage : BaseMessage
    {
        protected HelperServiceGenericMessage()
        {
        }
    }
}
