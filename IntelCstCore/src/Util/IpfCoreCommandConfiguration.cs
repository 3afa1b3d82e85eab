/*
 * Holds the four delegates that describe one IPF Core command. The first derives the command
 * string from the input and the second builds the input payload. The third builds the output data
 * format passed along with the call, and the fourth turns the input and the returned data into the
 * result. The constructor rejects any null delegate with ArgumentNullException.
 */
using System;
using Intel.Ipf.CoreLib;

namespace Intel.Cst.Core.Util
{
    internal class IpfCoreCommandConfiguration<TD, TR>
    {
        public Func<TD, string> CoreSdkCommandSupplier { get; private init; }

        public Func<TD, IpfData> InputDataMarshaler { get; private init; }

        public Func<TD, IpfData> OutputDataFormat { get; private init; }

        public Func<TD, IpfData, TR> OutputDataMarshaler { get; private init; }

        public IpfCoreCommandConfiguration(
            Func<TD, string> ipfCommandStringGetter, 
            Func<TD, IpfData> ipfDataPreParser, 
            Func<TD, IpfData> ipfDataPostParser, 
            Func<TD, IpfData, TR> ipfDataParseException)
        {
            CoreSdkCommandSupplier = ipfCommandStringGetter ?? throw new ArgumentNullException(nameof(ipfCommandStringGetter));
            InputDataMarshaler = ipfDataPreParser ?? throw new ArgumentNullException(nameof(ipfDataPreParser));
            OutputDataFormat = ipfDataPostParser ?? throw new ArgumentNullException(nameof(ipfDataPostParser));
            OutputDataMarshaler = ipfDataParseException ?? throw new ArgumentNullException(nameof(ipfDataParseException));
        }
    }
}
