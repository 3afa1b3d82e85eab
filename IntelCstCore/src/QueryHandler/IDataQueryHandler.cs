/*
 * Sends a query of type TQ and returns its TO answer as a ValueTask. The stopping token defaults
 * to none.
 */
using System.Threading;
using System.Threading.Tasks;
using Intel.Cst.Core.Query;

namespace Intel.Cst.Core.QueryHandler
{
    internal interface IDataQueryHandler<in TQ, TO> where TQ : AbstractQuery
    {
        ValueTask<TO> SendQuery(TQ dataToQuery, CancellationToken stoppingToken = default);
    }
}
