using Intel.Cst.Core.Query;
using Intel.Cst.Core.QueryHandler;

namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// Answers the sensor capability questions from the biometric presence sensor type the
    /// platform reports.
    /// </summary>
    internal class SensorHelper : ISensorHelper
    {
        private readonly IDataQueryHandler<BiometricPresenceSensorTypeQuery, BiometricPresenceSensor> sensorTypeQueryHandler;

        public SensorHelper(IDataQueryHandler<BiometricPresenceSensorTypeQuery, BiometricPresenceSensor> sensorTypeQueryHandler)
        {
            this.sensorTypeQueryHandler = sensorTypeQueryHandler;
        }

        private async Task<BiometricPresenceSensor> GetSensorType() =>
            await sensorTypeQueryHandler.SendQuery(new BiometricPresenceSensorTypeQuery(typeof(SensorHelper)));

        public async Task<bool> IsSystemVisionCapable() => (await GetSensorType()).IsVision();

        public async Task<bool> IsSystemPresenceCapable() => !(await GetSensorType()).IsInvalid();

        /// <summary>
        /// Attention is judged by the camera, so only vision sensors are attention capable.
        /// </summary>
        public Task<bool> IsSystemAttentionCapable() => IsSystemVisionCapable();
    }
}
