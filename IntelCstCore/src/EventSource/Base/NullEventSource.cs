using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using Intel.Cst.Core.Bus;
using Intel.Cst.Core.SensorEvent;

namespace Intel.Cst.Core.EventSource.Base
{
    /// <summary>
    /// A no-op BaseEventSource where everything is null except for the logger factory.
    /// Only used for constructing our strongly-typed NullEventSources below.
    /// </summary>
    /// <typeparam name="T">The type of SensorEvent being returned from this source.</typeparam>
    internal class NullEventSource<T> : BaseEventSource<T> where T : AbstractSensorEvent
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NullEventSource{T}"/> class.
        /// Constructs a no-op BaseEventSource.
        /// </summary>
        /// <param name="loggerFactory">Factory used by this instance to create its loggers.</param>
        public NullEventSource(ILoggerFactory loggerFactory) : base(loggerFactory)
        {
        }

        /// <summary>
        /// Gets the current status lambda.
        /// <para>Returns null</para>
        /// </summary>
        protected override Func<CancellationToken, Task<T>>? CurrentStatusLambda => null;

        /// <summary>
        /// Registers the provided callbacks to the event source.
        /// <para>Returns a completed task</para>
        /// </summary>
        /// <param name="newCallbackContainer">Input callback instance.</param>
        /// <returns>Returns a completed task.</returns>
        protected override Task RegisterCallbacks(CallbackContainer newCallbackContainer)
        {
            // Completes at once without keeping the callbacks, so nothing is ever raised from this
            // source. Together with the null CurrentStatusLambda there is no status to query
            // either, and callers awaiting registration are never held up.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Releases the provided callbacks from the event source.
        /// <para>Does nothing</para>
        /// </summary>
        protected override void ReleaseCallbacks()
        {
        }
    }
}
