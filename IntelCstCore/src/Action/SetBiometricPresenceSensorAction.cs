/*
 * Wraps the presence sensor chosen for biometric identity. It is validated at construction, so
 * only declared BiometricPresenceSensor members reach a handler, and ToString adds it for logs.
 */
using System;
using System.ComponentModel;
using Intel.Cst.Core.Util;

namespace Intel.Cst.Core.Action;

/// <summary>
/// Represents an <see cref="AbstractAction"/> to specify presence sensor for biometric identity.
/// </summary>
internal class SetBiometricPresenceSensorAction : AbstractAction
{
    public readonly BiometricPresenceSensor biometricPresenceSensor;

    public SetBiometricPresenceSensorAction(Type sourceFeatureType, BiometricPresenceSensor biometricPresenceSensor, IClock clock = null)
        : base(sourceFeatureType, clock)
    {
        if (!Enum.IsDefined(typeof(BiometricPresenceSensor), biometricPresenceSensor))
        {
            throw new InvalidEnumArgumentException(nameof(biometricPresenceSensor), (int)biometricPresenceSensor, typeof(BiometricPresenceSensor));
        }
        this.biometricPresenceSensor = biometricPresenceSensor;
    }

    public override string ToString()
    {
        // AbstractAction does not override ToString, so this prints the full type name followed by
        // the sensor name in brackets.
        return base.ToString() + $"[{biometricPresenceSensor}]";
    }
}
