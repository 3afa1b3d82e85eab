/*
 * Gets the last HID input time by sending the IPF primitive GET_LAST_HID_INPUT_TIME with no input
 * data. The expected output is declared as an unsigned 32-bit template. The decoded value is
 * returned as a uint, and only the core IPF path is configured.
 */
using Intel.Cst.Client;
using Intel.Cst.Core.Query;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;

namespace Intel.Cst.Core.QueryHandler
{
    /// <summary>
    /// Query handler to get the last HID input time
    /// 
    /// This query interacts with IPF to get the last HID input time.
    /// </summary>
    internal class LastHidInputTimeQueryHandler : BaseIpfQueryHandler<LastHidInputTimeQuery, uint>
    {
        public LastHidInputTimeQueryHandler(ILogger<LastHidInputTimeQueryHandler> logger,
                                            IIpfCommandStrategyFactory ipfCommandStrategyFactory) : 
            base(logger, 
                 ipfCommandStrategyFactory, 
                 commandConfiguration)
        {
        }

        /// <summary>
        /// The (uint) cast is an unboxing conversion, so ToBaseType must yield a boxed uint
        /// exactly. Any other numeric type throws InvalidCastException.
        /// </summary>
        private static readonly IpfCommandConfiguration<LastHidInputTimeQuery, uint> commandConfiguration =
            new("BiometricPresenceSensorTypeQueryHandler",
                new IpfCoreCommandConfiguration<LastHidInputTimeQuery, uint>(
                    action => "execute-primitive IETM GET_LAST_HID_INPUT_TIME",
                    action => null,
                    action => IpfData.From(0xFFFFFFFF).SetType(IpfDataType.UNSIGNED_32),
                    (action, data) => (uint)data.ToBaseType()),
                    null
            );
    }

}
