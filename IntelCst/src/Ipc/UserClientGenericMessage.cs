namespace Intel.Cst.Ipc
{
    /// <summary>
    /// Represents a generic user client-service broadcast message. Not a request-response message.
    /// </summary>
    abstract class UserClientGenericMessage : BaseMessage
    {
        /// <summary>
        /// Protected, so only concrete broadcast messages can be created.
        /// </summary>
        protected UserClientGenericMessage()
        {
        }
    }
}
