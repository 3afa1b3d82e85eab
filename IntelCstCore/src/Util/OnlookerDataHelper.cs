using Intel.Ipf.CoreLib;
using Newtonsoft.Json.Linq;

namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// Decodes the faces the onlooker sensor reports.
    /// </summary>
    internal static class OnlookerDataHelper
    {
        /// <summary>
        /// IPF core sends only the number of faces, with no attention or identity for them.
        /// </summary>
        public static IList<FaceData> DecodeIpfUnsignedAsFaceData(IpfData data) =>
            Enumerable.Repeat(new FaceData(AttentionStatus.Invalid, false), (int)IpfDataConverter.DecodeIpfUnsigned(data)).ToList();

        /// <summary>
        /// IPF-EF sends each face: {"faces": [{"attention": 2, "registered": false}]}.
        /// </summary>
        public static IList<FaceData> DecodeIpfEfEventAsFaceData(JObject data) =>
            (data.GetValue("faces", StringComparison.OrdinalIgnoreCase) as JArray ?? new JArray())
                .OfType<JObject>()
                .Select(face => new FaceData(
                    face.GetValue("attention", StringComparison.OrdinalIgnoreCase)?.ToObject<AttentionStatus>() ?? AttentionStatus.Invalid,
                    face.GetValue("registered", StringComparison.OrdinalIgnoreCase)?.Value<bool>() ?? false))
                .ToList();
    }
}
