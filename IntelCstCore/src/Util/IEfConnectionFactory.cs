/*
 * Loads and returns the IpfEf client.
 */
using Microsoft.Extensions.Logging;
using IpfEf = global::Ipf;

namespace Intel.Cst.Core.Util
{
    internal interface IEfConnectionFactory
    {
        IpfEf.IIpfEfClient LoadIpfEf();
    }
}
