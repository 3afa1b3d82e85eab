using System;
using Intel.Ipf.CoreLib;

namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// Holds the four per-command delegates the core strategy needs. All are required, so a null
    /// fails here at construction rather than later when the command runs.
    /// </summary>
    internal class IpfCoreCommandConfiguration<TD, TR>
    {
        public Func<TD, string> CoreSdkCommandSupplier { get; private init; }

        public Func<TD, IpfData> InputDataMarshaler { get; private init; }

        /// <summary>
        /// Builds the output data object that is handed to the connection alongside the marshalled
        /// input.
        /// </summary>
        public Func<TD, IpfData> OutputDataFormat { get; private init; }

        public Func<TD, IpfData, TR> OutputDataMarshaler { get; private init; }

        public IpfCoreCommandConfiguration(
            Func<TD, string> coreSdkCommandSupplier, 
            Func<TD, IpfData> inputDataMarshaler, 
            Func<TD, IpfData> outputDataFormat, 
            Func<TD, IpfData, TR> outputDataMarshaler)
        {
            CoreSdkCommandSupplier = coreSdkCommandSupplier ?? throw new ArgumentNullException(nameof(coreSdkCommandSupplier));
            InputDataMarshaler = inputDataMarshaler ?? throw new ArgumentNullException(nameof(inputDataMarshaler));
            OutputDataFormat = outputDataFormat ?? throw new ArgumentNullException(nameof(outputDataFormat));
            OutputDataMarshaler = outputDataMarshaler ?? throw new ArgumentNullException(nameof(outputDataMarshaler));
        }
    }
}
