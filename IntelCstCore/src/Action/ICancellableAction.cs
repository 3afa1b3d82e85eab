/*
 * Extends an action with a flag that callers can read and set to mark it cancelled.
 */
namespace Intel.Cst.Core.Action
{
    internal interface ICancellableAction : IAction
    {
        bool Cancelled { get; set; }
    }
}
