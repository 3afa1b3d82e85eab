/*
 * Declares an asynchronous builder that produces a T and accepts a cancellation token.
 */
using System.Threading.Tasks;
using System.Threading;

namespace Intel.Cst.Core.Capabilities.Static
{
    internal interface IStaticCapabilitiesBuilder<T>
    {
        Task<T> Build(CancellationToken cancellationToken);
    }
}
