using IpfEf = global::Ipf;

namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// Loads the IPF-EF client library with its default configuration.
    /// </summary>
    internal class EfConnectionFactory : IEfConnectionFactory
    {
        public IpfEf.IIpfEfClient LoadIpfEf() => new IpfEf.ClientApiJson();
    }
}
