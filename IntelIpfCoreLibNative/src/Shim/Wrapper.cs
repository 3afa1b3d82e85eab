using System.Runtime.InteropServices;

namespace Intel.Ipf.CoreLib.Native.Shim;

/// <summary>
/// P/Invoke declarations of the native IPF core library (libIpfCore.so). Every call returns a
/// <see cref="ReturnCode"/> value, 0 on success, except where noted.
/// </summary>
internal static class Wrapper
{
    private const string IPF_CORE_LIBRARY = "IpfCore";

    /// <summary>
    /// Native event callback. data points to a native <see cref="CIpfData"/> that is valid only
    /// during the call; context is the value given at registration.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void IPFAPI_EVENT_CALLBACK(ulong sessionId, uint eventType,
        [MarshalAs(UnmanagedType.LPStr)] string participantName, nint data, ulong context);

    /// <summary>
    /// Native layout of an <see cref="IpfData"/>. On input data_len is the capacity of data; on
    /// output it is the length written, or the length needed when the call returns
    /// <see cref="ReturnCode.StatusRcvBufferTooSmall"/>.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal class CIpfData
    {
        public uint type;
        public uint data_len;
        public IntPtr data;
    }

    [DllImport(IPF_CORE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint IpfCore_Init();

    [DllImport(IPF_CORE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void IpfCore_Exit();

    /// <summary>
    /// Returns the new session's id, 0 on failure.
    /// </summary>
    [DllImport(IPF_CORE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    internal static extern ulong IpfCore_SessionCreate(IntPtr sessionInfo);

    /// <summary>
    /// Returns the new session's id, 0 on failure. The native side fills in sessionInfo.sdkVersion.
    /// </summary>
    [DllImport(IPF_CORE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    internal static extern ulong IpfCore_SessionCreate([In, Out] IpfSessionInfo sessionInfo);

    [DllImport(IPF_CORE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint IpfCore_SessionConnect(ulong sessionId);

    [DllImport(IPF_CORE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint IpfCore_SessionDisconnect(ulong sessionId);

    [DllImport(IPF_CORE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint IpfCore_SessionDestroy(ulong sessionId);

    [DllImport(IPF_CORE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint IpfCore_SessionRegisterEvent(ulong sessionId, uint eventType, IntPtr participantName,
        IntPtr callback, ulong context);

    [DllImport(IPF_CORE_LIBRARY, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    internal static extern uint IpfCore_SessionRegisterEvent(ulong sessionId, uint eventType, string participantName,
        IntPtr callback, ulong context);

    [DllImport(IPF_CORE_LIBRARY, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    internal static extern uint IpfCore_SessionUnregisterEvent(ulong sessionId, uint eventType, string participantName,
        IntPtr callback, ulong context);

    /// <summary>
    /// Runs a command. SET commands pass a null response, GET commands a null request; response
    /// is a native <see cref="CIpfData"/> made with <see cref="IpfDataMarshaler"/>.
    /// </summary>
    [DllImport(IPF_CORE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint IpfCore_SessionExecute(ulong sessionId,
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(IpfDataMarshaler))] IpfData command,
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(IpfDataMarshaler))] IpfData request,
        IntPtr response);
}
