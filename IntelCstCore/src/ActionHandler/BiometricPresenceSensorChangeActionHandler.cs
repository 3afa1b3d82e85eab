/*
 * Sets the biometric presence sensor state by sending one IETM primitive whose unsigned 32-bit
 * integer payload comes from the action's value. The base handler does the logging and passes
 * errors on.
 */
using Intel.Cst.Core.Action;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Logging;
using System;

namespace Intel.Cst.Core.ActionHandler
{
    class BiometricPresenceSensorChangeActionHandler :
        BaseIpfActionHandler<SetBiometricPresenceSensorAction>
    {
        /// <inheritdoc/>
        public BiometricPresenceSensorChangeActionHandler(
            ILogger<BiometricPresenceSensorChangeActionHandler> logger,
            IIpfCommandStrategyFactory ipfCommandStrategyFactory) : base(logger, ipfCommandStrategyFactory, commandConfiguration) { }

        /// <summary>
        /// Only a core command is configured. Its post-parser and parse-exception callbacks return
        /// null, so this configuration turns no reply into a result.
        /// </summary>
        private static IpfCommandConfiguration<SetBiometricPresenceSensorAction, object> commandConfiguration =
            new IpfCommandConfiguration<SetBiometricPresenceSensorAction, object>(
                name: "BiometricPresenceSensorChangeActionHandler",
                ipfCoreCommandConfiguration: new IpfCoreCommandConfiguration<SetBiometricPresenceSensorAction, object>(
                    ipfCommandStringGetter: _ =>
                    {
                        return "execute-primitive IETM SET_BIOMETRIC_PRESENCE_SENSOR_INSTANCE";
                    },
                    ipfDataPreParser: (action) =>
                    {
                        // If the value is a bool, true becomes 1 and false 0. A negative or
                        // out-of-range numeric value makes Convert.ToUInt32 throw
                        // OverflowException.
                        return IpfData.From(Convert.ToUInt32(action.biometricPresenceSensor)).SetType(IpfDataType.IPF_DATA_INT);
                    },
                    ipfDataPostParser: (_) => null,
                    ipfDataParseException: (_, _) => null
                    ), ipfEfCommandConfiguration: null);
    }
}
