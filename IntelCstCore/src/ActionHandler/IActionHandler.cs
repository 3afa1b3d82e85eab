/*
 * Declares a handler that sends one kind of action and reports a boolean result, with an optional
 * stop token.
 */
using Intel.Cst.Core.Action;
using System.Threading.Tasks;
using System.Threading;


namespace Intel.Cst.Core.ActionHandler
{
    internal interface IActionHandler<in T> where T : IAction
    {
        ValueTask<bool> SendAction(T actionToTake, CancellationToken stoppingToken = default);
    }
}
