using Intel.Cst.Client;
using Intel.Cst.Core.Query;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;

namespace Intel.Cst.Core.QueryHandler
{
    /// <summary>
    /// Query handler to get the SbPS (Secure by Presence Sensor) type
    /// 
    /// This query interacts with IPF to get the sensor type.
    /// 
    /// Sensor types captured in: 
    /// <see cref="BiometricPresenceSensor"/>
    /// </summary>
    internal class BiometricPresenceSensorTypeQueryHandler : BaseIpfQueryHandler<BiometricPresenceSensorTypeQuery, BiometricPresenceSensor>
    {
        public BiometricPresenceSensorTypeQueryHandler(ILogger<BiometricPresenceSensorTypeQueryHandler> logger,
                                                       IIpfCommandStrategyFactory ipfCommandStrategyFactory) : 
            base(logger, 
                 ipfCommandStrategyFactory, 
                 commandConfiguration)
        {
        }

        /// <summary>
        /// Only the core IPF path is configured; the EF configuration is null, so this query has no
        /// ExtensibleFramework route.
        /// </summary>
        private static readonly IpfCommandConfiguration<BiometricPresenceSensorTypeQuery, BiometricPresenceSensor> commandConfiguration =
            new("BiometricPresenceSensorTypeQueryHandler",
                new IpfCoreCommandConfiguration<BiometricPresenceSensorTypeQuery, BiometricPresenceSensor>(
                    action => "execute-primitive IETM GET_BIOMETRIC_PRESENCE_SENSOR_INSTANCE",
                    action => null,
                    action => IpfData.From(0xFFFFFFFF).SetType(IpfDataType.UNSIGNED_32),
                    (action, data) => IpfDataConverter.DecodeIpfUnsignedAsSensor(data)),
                null
            );
    }

}
