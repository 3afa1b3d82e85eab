using Intel.Cst.Core.EventSource.Ipf;
using Intel.Cst.Core.SensorEvent;
using Intel.Ipf.CoreLib;
using Newtonsoft.Json.Linq;
using PresenceLevel = Intel.Cst.Core.SensorEvent.HumanPresenceEvent.PresenceLevel;

namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// Decodes IPF payloads. IPF core sends one unsigned value, whose value is the enum member's
    /// number; where it carries flags too, the enum is in the low byte and the flags from bit 8.
    /// IPF-EF sends a JSON object whose properties carry the C# member names (any case).
    /// </summary>
    internal static class IpfDataConverter
    {
        /// <summary>
        /// Reads the unsigned value of any IPF integer type.
        /// </summary>
        public static uint DecodeIpfUnsigned(IpfData data) => Convert.ToUInt32(data.ToBaseType());

        /// <summary>
        /// Throws <see cref="ArgumentException"/> for a value that names no member of TEnum.
        /// </summary>
        private static TEnum ToEnum<TEnum>(uint value) where TEnum : struct, Enum
        {
            var result = (TEnum)Enum.ToObject(typeof(TEnum), value);
            return Enum.IsDefined(result) ? result : throw new ArgumentException($"{value} is not a valid {typeof(TEnum).Name}!");
        }

        private static JToken? Get(JObject data, string name) => data.GetValue(name, StringComparison.OrdinalIgnoreCase);

        public static bool DecodeIpfUnsignedAsBoolean(IpfData data) => DecodeIpfUnsigned(data) != 0;

        public static ScreenState DecodeIpfUnsignedAsScreenState(IpfData data) => ToEnum<ScreenState>(DecodeIpfUnsigned(data));

        public static BiometricPresenceSensor DecodeIpfUnsignedAsSensor(IpfData data) => ToEnum<BiometricPresenceSensor>(DecodeIpfUnsigned(data));

        public static PresenceLevel DecodeIpfUnsignedAsHidPresenceLevel(IpfData data) => ToEnum<PresenceLevel>(DecodeIpfUnsigned(data));

        /// <summary>
        /// {"presence": 4}
        /// </summary>
        public static PresenceLevel DecodeIpfEfEventAsHidPresenceLevel(JObject data) => Get(data, "presence")!.ToObject<PresenceLevel>();

        /// <summary>
        /// Presence level in the low byte, bit 8 set when the primary face is recognized.
        /// </summary>
        public static HumanPresence DecodeIpfUnsignedAsSensorPresence(IpfData data)
        {
            uint value = DecodeIpfUnsigned(data);
            return new HumanPresence(ToEnum<PresenceLevel>(value & 0xFF), (value & 0x100) != 0);
        }

        /// <summary>
        /// {"presence": 4, "faceRecognized": true}
        /// </summary>
        public static HumanPresence DecodeIpfEfEventAsSensorPresence(JObject data) =>
            new HumanPresence(Get(data, "presence")!.ToObject<PresenceLevel>(), Get(data, "faceRecognized")?.Value<bool>() ?? false);

        /// <summary>
        /// Sensor type in the low byte, bit 8 face ID supported, bit 9 face ID enrolled; reported
        /// by the platform's own sensor.
        /// </summary>
        public static SensorCapability DecodeIpfUnsignedAsSensorCapability(IpfData data)
        {
            uint value = DecodeIpfUnsigned(data);
            return new SensorCapability
            {
                SensorType = ToEnum<BiometricPresenceSensor>(value & 0xFF),
                FaceIdSupported = (value & 0x100) != 0,
                FaceIdEnrolled = (value & 0x200) != 0,
                Source = SensorSource.INTEL_BIOMETRIC_PRESENCE
            };
        }

        /// <summary>
        /// {"SensorType": 1, "FaceIdSupported": true, "FaceIdEnrolled": false, "Source": 1}
        /// </summary>
        public static SensorCapability DecodeIpfEfEventAsSensorCapability(JObject data) => data.ToObject<SensorCapability>()!;

        /// <summary>
        /// {"SensorId": "...", "LockOnLeaveSupported": true, "WakeOnApproachSupported": true, "DimmingSupported": true}
        /// </summary>
        public static OsSensingActiveState DecodeIpfEventAsOsSensingActiveState(JObject data) => data.ToObject<OsSensingActiveState>();

        /// <summary>
        /// {"presenceLevel": 2, "engagementLevel": 2}
        /// </summary>
        public static OsSensingUserPresence DecodeIpfEventAsOsSensingUserPresence(JObject data) => data.ToObject<OsSensingUserPresence>();
    }
}
