using Intel.Cst.Core.Util;

namespace Intel.Cst.Core.SensorEvent;

/// <summary>
/// This event is raised when the biometric presence sensor changes its status.
/// </summary>
public class BiometricPresenceSensorStatusChangeEvent : AbstractSensorEvent
{
    public readonly BiometricPresenceSensorStatus sensorStatus;

    public BiometricPresenceSensorStatusChangeEvent(BiometricPresenceSensorStatus sensorStatus, IClock clock = null) : base(clock)
    {
        this.sensorStatus = sensorStatus;
    }
}
