/*
 * Empty request message sent first after the helper pipe connects.
 */
namespace Intel.Cst.Ipc
{
    class HelperServiceHelloMessage : HelperServiceRequestMessage
    {
        public HelperServiceHelloMessage() : base() { }
    }
}
