using System;
using System.Linq;
using System.Threading.Channels;

namespace Intel.Ipf.CoreLib
{
    /// <summary>
    /// IPF handle to get the data over stream
    /// </summary>
    public interface IEventStream : IDisposable
    {
        /// <summary>
        /// Returns asynchronous reader for incoming events from service
        /// </summary>
        /// <returns>the channel reader</returns>
        ChannelReader<IpfData> Reader();
        /// <summary>
        /// Allows to close stream outside of by-design scenarios
        /// </summary>
        /// <param name="error">the reason to close</param>
        void Close(Exception error = null);
    }
}
