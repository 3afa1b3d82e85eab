/*
 * Abstract root of the message classes here; it holds no data of its own.
 */
namespace Intel.Cst.Ipc
{
    abstract class BaseMessage
    {
        protected BaseMessage()
        {
        }
    }
}
