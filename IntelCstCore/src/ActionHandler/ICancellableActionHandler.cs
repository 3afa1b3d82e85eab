/*
 * Adds a method to a handler of cancellable actions that cancels a given action, also returning a
 * boolean result.
 */
using Intel.Cst.Core.Action;
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Core.ActionHandler
{
    internal interface ICancellableActionHandler<in T> : IActionHandler<T> where T : ICancellableAction
    {
        ValueTask<bool> CancelAction(T actionToCancel, CancellationToken stoppingToken = default);
    }
}
