using System;
using System.Collections.Generic;
using System.Text;

namespace Intel.Ipf.CoreLib
{
    /// <summary>
    /// Container for data returned by service
    /// </summary>
    public class IpfData
    {
        /// <summary>
        /// the type of data
        /// </summary>
        public IpfDataType type;
        /// <summary>
        /// The data buffer
        /// </summary>
        public byte[] buf;

        /// <summary>
        /// Builds the IpfDataType-to-reader table from each member's CsType. Members with no CsType
        /// (BLOB, DSP, HANDLE, TABLE, VOID) get no entry, so ToBaseType on them ends in
        /// InvalidCastException.
        /// </summary>
        private static Dictionary<IpfDataType, Func<byte[], object>> GetIpfToCstTypeMap()
        {
            Dictionary<IpfDataType, Func<byte[], object>> dict = new();
            IpfDataType[] allIpfTypes = (IpfDataType[])Enum.GetValues(typeof(IpfDataType));
            foreach (IpfDataType ipfType in allIpfTypes)
            {
                try
                {
                    CsTypeAttribute customAttribute = ipfType.GetCsType();
                    // The key pairs the element type with the array flag. For example, GUID is
                    // (byte, true) and reads back the raw byte array, while UINT8 is (byte, false)
                    // and reads back only buffer[0].
                    dict[ipfType] = baseTypeConverterMap[(customAttribute.CsType, customAttribute.CsTypeArray)];
                }
                catch (ArgumentException ex)
                {
                    //ex means ipfType don't have a proper assigned CsType
                }
            }
            return dict;
        }
        /// <summary>
        /// Each writer picks the IpfDataType from the runtime type alone. A uint always becomes
        /// UINT32, so callers that need TEMPERATURE or a similar type retag the result with
        /// SetType.
        /// </summary>
        private static readonly Dictionary<Type, Func<object, IpfData>> csTypeToIpfMap = new()
        {
            { typeof(string),   obj => new IpfData(IpfDataType.STRING, Encoding.ASCII.GetBytes(((string)obj).TrimEnd('\0') + '\0')) },
            { typeof(byte),     obj => new IpfData(IpfDataType.UINT8, new byte[1]{(byte)obj}) },
            { typeof(byte[]),   obj => new IpfData(IpfDataType.BINARY, (byte[])obj) },
            { typeof(UInt16),   obj => new IpfData(IpfDataType.UINT16, BitConverter.GetBytes((UInt16)obj)) },
            { typeof(UInt32),   obj => new IpfData(IpfDataType.UINT32, BitConverter.GetBytes((UInt32)obj)) },
            { typeof(UInt64),   obj => new IpfData(IpfDataType.UINT64, BitConverter.GetBytes((UInt64)obj)) },
            { typeof(IntPtr),   obj => new IpfData(IpfDataType.POINTER, BitConverter.GetBytes(((IntPtr)obj).ToInt64())) },
        };
        /// <summary>
        /// Lazy is needed because static field initializers run in textual order and
        /// baseTypeConverterMap is declared below. Building this map on first use ensures that the
        /// other table is already filled.
        /// </summary>
        private static readonly Lazy<Dictionary<IpfDataType, Func<byte[], object>>> ipfToCsTypeConverterMap = new(GetIpfToCstTypeMap);
        private static readonly Dictionary<(Type, bool), Func<byte[], object>> baseTypeConverterMap = new()
        {
            { (typeof(string),  false), buffer => Encoding.ASCII.GetString(buffer, 0, buffer.Length - 1) },
            { (typeof(byte),    true), buffer  => buffer },
            { (typeof(byte),    false), buffer => buffer[0] },
            { (typeof(UInt16),  false), buffer => BitConverter.ToUInt16(buffer, 0) },
            { (typeof(UInt32),  false), buffer => BitConverter.ToUInt32(buffer, 0) },
            { (typeof(UInt64),  false), buffer => BitConverter.ToUInt64(buffer, 0) },
            { (typeof(IntPtr),  false), buffer => (IntPtr)BitConverter.ToUInt64(buffer, 0) },
        };

        /// <summary>
        /// Display the IpfData human readable instance, e.g, "1.0"
        /// </summary>
        public override string ToString()
        {
            try
            {
                // Any failure while converting, including a short buffer or an unmapped type,
                // falls through to the generic text below, so ToString never throws from
                // conversion.
                return ToBaseType().ToString();
            }
            catch
            {
                return $"Some {nameof(IpfData)}.{type} instance";
            }
        }
        /// <summary>
        /// Constructor from a known specific <see cref="IpfDataType"/> and a corresponding low level C compatible buffer
        /// </summary>
        /// <param name="type">the type of buffer</param>
        /// <param name="buf">the buffer itself</param>
        public IpfData(IpfDataType type, byte[] buf)
        {
            this.type = type;
            this.buf = buf;
        }
        /// <summary>
        /// Sets this instance of <see cref="IpfData"/> <see cref="type"/> to a different value, as long as underlying
        /// C# types are the same. This is to support cases u32 vs. u64 vs. auto C version conversions to IpfData so that
        /// specific conversion to base C# values will work
        /// </summary>
        public IpfData SetType(IpfDataType ipfType)
        {
            // Both lookups throw ArgumentException when either type has no CsType, so retagging to
            // or from BLOB, TABLE and similar types is refused.
            CsTypeAttribute oldCsType = type.GetCsType();
            CsTypeAttribute newCsType = ipfType.GetCsType();
            if (oldCsType != newCsType)
            {
                throw new ArgumentException($"Different internal types for {oldCsType} and {newCsType}");
            }
            // Only the tag changes. The buffer stays as it is, which is why the C# types must
            // match for the readers to still decode it.
            type = ipfType;
            return this;
        }
        /// <summary>
        /// Tries to convert this <see cref="IpfData"/> instance into some base/primitive C# type
        /// </summary>
        public object ToBaseType()
        {
            try
            {
                // A type missing from the map is reported as InvalidCastException. Errors from the
                // reader itself, such as a buffer shorter than the type, pass through unchanged.
                return ipfToCsTypeConverterMap.Value[type].Invoke(buf);
            }
            catch (KeyNotFoundException)
            {
                throw new InvalidCastException($"No conversion defined to convert type {type} to C# object");
            }
        }
        /// <summary>
        /// Try to convert basic type into <see cref="IpfData"/>
        /// </summary>
        /// <param name="obj">a basic type</param>
        /// <returns>IpfData instance</returns>
        /// <exception cref="InvalidCastException"></exception>
        public static IpfData From(object obj)
        {
            if (obj == null)
            {
                throw new InvalidCastException($"Cannot cast null to {nameof(IpfData)}!");
            }
            try
            {
                // The lookup uses the exact runtime type, so derived or boxed-different types such
                // as int or long have no entry and are rejected.
                return csTypeToIpfMap[obj.GetType()].Invoke(obj);
            }
            catch (KeyNotFoundException)
            {
                throw new InvalidCastException($"No conversion defined to convert type {obj.GetType()} to {nameof(IpfData)}");
            }
        }
    }

    /// <summary>
    /// Extension for <see cref="IpfDataType"/> that contains some useful functions
    /// </summary>
    public static class IpfDataTypeExtensions
    {
        /// <summary>
        /// Returns underlying lower level C# type information for a given enum <see cref="IpfDataType"/> value
        /// </summary>
        /// <exception cref="ArgumentException">will be thrown for incorrect argument values mostly because they're not decorated with a <see cref="CsTypeAttribute"/></exception>
        public static CsTypeAttribute GetCsType(this IpfDataType value)
        {
            try
            {
                // This is a cached table of the attributes, so reflection runs only once, on first
                // use.
                return ipfToCsTypeAttributeMap.Value[value];
            }
            catch (KeyNotFoundException ex)
            {
                throw new ArgumentException($"No C# type information defined for {value}");
            }
        }

        /// <summary>
        /// This is the uncached reflection lookup that feeds the cache. It throws when a member has
        /// no CsType or when the value is not a named member.
        /// </summary>
        internal static CsTypeAttribute GetCsTypeDynamic(this IpfDataType value)
        {
            Type type = value.GetType();
            string name = Enum.GetName(type, value);
            object[] attributes = type.GetField(name).GetCustomAttributes(typeof(CsTypeAttribute), false);
            foreach (CsTypeAttribute attribute in attributes)
            {
                return attribute;
            }

            throw new ArgumentException($"Enum {type.Name}.{value} has no {nameof(CsTypeAttribute)}");
        }
        private static Dictionary<IpfDataType, CsTypeAttribute> GetCsTypeAttributeMap()
        {
            Dictionary<IpfDataType, CsTypeAttribute> dict = new();
            foreach (IpfDataType ipfType in Enum.GetValues(typeof(IpfDataType)))
            {
                try
                {
                    dict[ipfType] = ipfType.GetCsTypeDynamic();
                }
                catch (ArgumentException ex) {/*ipfType doesn't have assigned CsType*/}
            }
            return dict;
        }

        private static readonly Lazy<Dictionary<IpfDataType, CsTypeAttribute>> ipfToCsTypeAttributeMap = new(GetCsTypeAttributeMap);
    }

    /// <summary>
    /// Represents all C# datatypes that are usually returned by Ipf API
    /// </summary>
    public enum IpfDataType
    {
        /// <summary>
        ///angle index data type
        /// </summary>
        [CsType(typeof(uint), false)]
        ANGLE = 41,

        /// <summary>
        ///auto data type
        /// </summary>
        [CsType(typeof(byte), true)]
        AUTO = 36,

        /// <summary>
        ///binary data type
        /// </summary>
        [CsType(typeof(byte), true)]
        BINARY = 7,

        /// <summary>
        ///BLOb data type
        /// </summary>
        BLOB = 34,

        /// <summary>
        ///decibel type
        /// </summary>
        [CsType(typeof(uint), false)]
        DECIBEL = 39,

        /// <summary>
        ///dsp data type
        /// </summary>
        DSP = 33,

        /// <summary>
        ///enum data type
        /// </summary>
        [CsType(typeof(uint), false)]
        ENUM = 19,

        /// <summary>
        ///frequency data type
        /// </summary>
        [CsType(typeof(ulong), false)]
        FREQUENCY = 40,

        /// <summary>
        ///guid data type
        /// </summary>
        [CsType(typeof(byte), true)]
        GUID = 5,

        /// <summary>
        ///hanlde data type
        /// </summary>
        HANDLE = 20,

        /// <summary>
        ///instance data type
        /// </summary>
        [CsType(typeof(ushort), false)]
        INSTANCE = 30,

        /// <summary>
        ///int16 data type
        /// </summary>
        [CsType(typeof(ushort), false)]
        INT16 = 12,

        /// <summary>
        ///int32 data type
        /// </summary>
        [CsType(typeof(uint), false)]
        INT32 = 13,

        /// <summary>
        ///int64 data type
        /// </summary>
        [CsType(typeof(ulong), false)]
        INT64 = 14,

        /// <summary>
        ///int8 type
        ///</summary>
        [CsType(typeof(byte), false)]
        INT8 = 11,

        /// <summary>
        ///ipv4 data type
        /// </summary>
        [CsType(typeof(uint), false)]
        IPV4 = 16,

        /// <summary>
        ///ipv6 data type
        /// </summary>
        [CsType(typeof(byte), true)]
        IPV6 = 17,

        /// <summary>
        ///json data type
        /// </summary>
        [CsType(typeof(string), false)]
        JSON = 42,

        /// <summary>
        ///percent data type
        /// </summary>
        [CsType(typeof(uint), false)]
        PERCENT = 29,

        /// <summary>
        ///pointer data type
        /// </summary>
        [CsType(typeof(nint), false)]
        POINTER = 18,

        /// <summary>
        ///power data type
        /// </summary>
        [CsType(typeof(uint), false)]
        POWER = 26,

        /// <summary>
        ///qualifier data type. Qualifiers get an instance is available for, the qualifier is encoded into the instance number in the request
        /// </summary>
        [CsType(typeof(ushort), false)]
        QUALIFIER = 28,

        /// <summary>
        ///register data type
        /// </summary>
        [CsType(typeof(nint), false)]
        REGISTER = 15,

        /// <summary>
        ///string data type
        /// </summary>
        [CsType(typeof(string), false)]
        STRING = 8,

        /// <summary>
        ///structure data type
        /// </summary>
        [CsType(typeof(byte), true)]
        STRUCTURE = 32,

        /// <summary>
        ///table data type
        /// </summary>
        TABLE = 35,

        /// <summary>
        ///temperature data type
        /// </summary>
        [CsType(typeof(uint), false)]
        TEMPERATURE = 6,

        /// <summary>
        ///time data type
        /// </summary>
        [CsType(typeof(uint), false)]
        TIME = 31,

        /// <summary>
        ///uint16 data type
        /// </summary>
        [CsType(typeof(ushort), false)]
        UINT16 = 2,

        /// <summary>
        ///uint32 data type
        /// </summary>
        [CsType(typeof(uint), false)]
        UINT32 = 3,

        /// <summary>
        ///uint64 data type
        /// </summary>
        [CsType(typeof(ulong), false)]
        UINT64 = 4,

        /// <summary>
        ///uint8 data type
        /// </summary>
        [CsType(typeof(byte), false)]
        UINT8 = 1,

        /// <summary>
        ///unicode data type
        /// </summary>
        [CsType(typeof(string), false)]
        UNICODE = 9,

        /// <summary>
        ///void data type
        /// </summary>
        VOID = 24,

        /// <summary>
        ///xml data type
        /// </summary>
        [CsType(typeof(string), false)]
        XML = 38,

        /// <summary>
        ///alias of <see cref="UINT32"/> under the name the core uses
        /// </summary>
        [CsType(typeof(uint), false)]
        IPF_DATA_INT = UINT32,

        /// <summary>
        ///alias of <see cref="UINT32"/> under the name the core uses
        /// </summary>
        [CsType(typeof(uint), false)]
        UNSIGNED_32 = UINT32,

        /// <summary>
        ///alias of <see cref="UINT32"/> under the name the core uses
        /// </summary>
        [CsType(typeof(uint), false)]
        ipf_uint32 = UINT32,

        /// <summary>
        ///alias of <see cref="UINT32"/> under the name the core uses
        /// </summary>
        [CsType(typeof(uint), false)]
        UnsignedLong = UINT32,

        /// <summary>
        ///alias of <see cref="UINT32"/> under the name the core uses
        /// </summary>
        [CsType(typeof(uint), false)]
        IpfBaseTypeStringAnsi = UINT32,
    }
}
