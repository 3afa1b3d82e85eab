using Intel.Ipf.CoreLib;
using Newtonsoft.Json.Linq;

namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// Status of the onlooker (multi human) sensor; compared by value, so a repeated report is no
    /// change.
    /// </summary>
    public readonly record struct MultiHumanSensorStatus(OnlookerSensorStatus SensorStatus, bool FaceIdCapable, bool FaceIdEnrolled, bool AttentionCapable)
    {
        /// <summary>
        /// IPF core sends one unsigned value: the status in the low byte, then bit 8 face ID
        /// capable, bit 9 face ID enrolled and bit 10 attention capable.
        /// </summary>
        public MultiHumanSensorStatus(IpfData data) : this(IpfDataConverter.DecodeIpfUnsigned(data))
        {
        }

        private MultiHumanSensorStatus(uint value) : this((OnlookerSensorStatus)(value & 0xFF),
            (value & 0x100) != 0, (value & 0x200) != 0, (value & 0x400) != 0)
        {
        }

        /// <summary>
        /// IPF-EF sends the four members by name, e.g. {"SensorStatus": 1, "FaceIdCapable": true}.
        /// </summary>
        public MultiHumanSensorStatus(JObject data) : this(
            data.GetValue(nameof(SensorStatus), StringComparison.OrdinalIgnoreCase)?.ToObject<OnlookerSensorStatus>() ?? OnlookerSensorStatus.Invalid,
            data.GetValue(nameof(FaceIdCapable), StringComparison.OrdinalIgnoreCase)?.Value<bool>() ?? false,
            data.GetValue(nameof(FaceIdEnrolled), StringComparison.OrdinalIgnoreCase)?.Value<bool>() ?? false,
            data.GetValue(nameof(AttentionCapable), StringComparison.OrdinalIgnoreCase)?.Value<bool>() ?? false)
        {
        }
    }
}
