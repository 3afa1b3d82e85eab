/*
 * Abstract base for helper service request/response messages; one of its constructors passes a
 * request id to the base.
 */
namespace Intel.Cst.Ipc
{
    abstract class HelperServiceRequestResponseMessage : RequestResponseBaseMessage
    {  
        public HelperServiceRequestResponseMessage()
        {
        }

        public HelperServiceRequestResponseMessage(long requestId) : base(requestId)
        {
        }
    }
}
