/*
 * Converts between a managed IpfData and a native CIpfData held in unmanaged memory.
 * Managed-to-native allocates two HGlobal blocks, the structure and its payload, and copies the
 * bytes in. CleanUpNativeData frees the payload first, because its pointer is read out of the
 * structure, and then frees the structure. Native-to-managed copies the payload into a new byte
 * array, so the result stays usable after the native memory is released. EventRouter calls the
 * shared instance directly on callback data.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Intel.Ipf.CoreLib.Native.Shim;

/// <summary>
/// Marshals an <see cref="IpfData"/> to a native <see cref="Wrapper.CIpfData"/> and back; null
/// stands for <see cref="IntPtr.Zero"/> both ways. It keeps no state, so one instance serves all
/// calls.
/// </summary>
internal class IpfDataMarshaler : ICustomMarshaler
{
    private static readonly IpfDataMarshaler instance = new();

    private static ILogger? logger;

    public static void SetLogger(ILogger newLogger)
    {
        logger = newLogger;
    }

    public static ICustomMarshaler GetInstance(string cookie)
    {
        return instance;
    }

    public IntPtr MarshalManagedToNative(object managedObj)
    {
        if (managedObj is not IpfData ipfData)
        {
            return IntPtr.Zero;
        }

        var buf = ipfData.buf ?? Array.Empty<byte>();
        // At least one byte is allocated, so an empty buffer still gets a real pointer; data_len
        // stays 0 in that case.
        var native = new Wrapper.CIpfData
        {
            type = (uint)ipfData.type,
            data_len = (uint)buf.Length,
            data = Marshal.AllocHGlobal(Math.Max(buf.Length, 1))
        };
        Marshal.Copy(buf, 0, native.data, buf.Length);
        var nativePtr = Marshal.AllocHGlobal(Marshal.SizeOf<Wrapper.CIpfData>());
        Marshal.StructureToPtr(native, nativePtr, false);
        return nativePtr;
    }

    public object MarshalNativeToManaged(IntPtr pNativeData)
    {
        if (pNativeData == IntPtr.Zero)
        {
            return null!;
        }

        var native = Marshal.PtrToStructure<Wrapper.CIpfData>(pNativeData)!;
        // data_len sets the array size. A length of 0 skips the copy, so data is not read at all.
        var buf = new byte[native.data_len];
        if (buf.Length > 0)
        {
            Marshal.Copy(native.data, buf, 0, buf.Length);
        }
        logger?.LogTrace("{ClassName}.{MethodName}() {Type} of {Length} bytes",
            nameof(IpfDataMarshaler), nameof(MarshalNativeToManaged), (IpfDataType)native.type, buf.Length);
        return new IpfData((IpfDataType)native.type, buf);
    }

    public void CleanUpNativeData(IntPtr pNativeData)
    {
        if (pNativeData == IntPtr.Zero)
        {
            return;
        }

        Marshal.FreeHGlobal(Marshal.PtrToStructure<Wrapper.CIpfData>(pNativeData)!.data);
        Marshal.FreeHGlobal(pNativeData);
    }

    public void CleanUpManagedData(object managedObj)
    {
    }

    public int GetNativeDataSize()
    {
        // Returning -1 tells the runtime that the native data has no fixed size.
        return -1;
    }
}
