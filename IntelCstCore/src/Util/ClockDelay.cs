using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Core.Util
{
    internal interface IClockDelayFactory
    {
        /// <summary>
        /// source and timerName label the delay so it can be traced.
        /// </summary>
        IClockDelay CreateClockDelay(string source, string timerName);
    }

    internal interface IClockDelay
    {
        /* Run as long as duration has not passed */
        Task Delay(int duration, CancellationToken cancellationToken);
    }
}
