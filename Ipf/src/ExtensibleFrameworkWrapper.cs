/*
 * Declares the bindings to the native ClientApi library, an interface that mirrors them, and the
 * delegate that native code calls back with results. Data requests return only an IpfError status;
 * the actual payload arrives as a UTF-8 string passed to a ResultHandler during the call. Every
 * string crossing the boundary goes through the custom marshaler named Ipf.Utf8StringMarshaler. A
 * handle from IpfCreate is passed to every later call, and IpfDestroy receives the raw pointer
 * behind it.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
namespace Ipf {
    /// <summary>
    /// The class holds only extern declarations whose bodies live in the native library, so
    /// coverage tools have nothing to measure here.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal static class ExtensibleFrameworkWrapper {
         /// <summary>
         /// The marshaler is named by a string and resolved by the runtime when the call is first
         /// made, so renaming or moving that type breaks every import here at run time, not at
         /// compile time. ExactSpelling stops the runtime from probing for A- or W-suffixed export
         /// names, so the export must match EntryPoint exactly.
         /// </summary>
         [DllImport("ClientApi", EntryPoint = "IpfCreate", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IpfError IpfCreate(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ipf.Utf8StringMarshaler")] string config, 
            out IpfEfHandle pIpf);

        /// <summary>
        /// Takes a plain IntPtr rather than the handle type, so it can be called with the value a
        /// handle wraps. The reliability contract declares that the call succeeds and corrupts no
        /// state, which constrained execution regions require of the methods they call. There is no
        /// return code, so a failed destroy cannot be reported.
        /// </summary>
        [DllImport("ClientApi", EntryPoint = "IpfDestroy", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity()]
        [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
        internal static extern void IpfDestroy(IntPtr pIpf);

        /// <summary>
        /// The runtime keeps the marshaled delegate alive only until this call returns. The result
        /// can therefore be relied on only if the native side invokes the callback before
        /// returning.
        /// </summary>
        [DllImport("ClientApi", EntryPoint = "IpfGetPropertiesWithCallback", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IpfError IpfGetPropertiesWithCallback(
            IpfEfHandle pIpf,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ipf.Utf8StringMarshaler")] string properties_config,
            ResultHandler resultCallback);

        [DllImport("ClientApi", EntryPoint = "IpfGetNodeWithCallback", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IpfError IpfGetNodeWithCallback(
                    IpfEfHandle pIpf,
                    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ipf.Utf8StringMarshaler")] string path,
                     ResultHandler resultCallback);

        [DllImport("ClientApi", EntryPoint = "IpfGetValueWithCallback", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IpfError IpfGetValueWithCallback(
                   IpfEfHandle pIpf,
                   [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ipf.Utf8StringMarshaler")] string path,
                   ResultHandler resultCallback);

        /// <summary>
        /// The enum crosses as its underlying int. NOTIFICATION and EVENT share a value, so the
        /// native side cannot tell them apart.
        /// </summary>
        [DllImport("ClientApi", EntryPoint = "IpfGetSchemaWithCallback", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IpfError IpfGetSchemaWithCallback(
                   IpfEfHandle pIpf,
                   [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ipf.Utf8StringMarshaler")] string path, 
                   SchemaType schema_type,
                   ResultHandler resultCallback);

        [DllImport("ClientApi", EntryPoint = "IpfQueryNodeWithCallback", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IpfError IpfQueryNodeWithCallback(
                    IpfEfHandle pIpf,
                    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ipf.Utf8StringMarshaler")] string path, 
                    ResultHandler resultCallback);

        /// <summary>
        /// Both path and command are marshaled as separate UTF-8 strings. The command is a single
        /// string, so any structured command must be serialized by the caller first.
        /// </summary>
        [DllImport("ClientApi", EntryPoint = "IpfExecuteCommandWithCallback", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IpfError IpfExecuteCommandWithCallback(
                    IpfEfHandle pIpf,
                    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ipf.Utf8StringMarshaler")] string path,
                    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ipf.Utf8StringMarshaler")] string command,
                    ResultHandler resultCallback);

        /// <summary>
        /// Events arrive after this call returns, so the caller must hold a reference to the
        /// delegate until it is unregistered. Otherwise the garbage collector may reclaim the thunk
        /// the native side calls. The context pointer is passed through without interpretation.
        /// </summary>
        [DllImport("ClientApi", EntryPoint = "IpfRegisterEventWithSettings", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IpfError IpfRegisterEventWithSettings(
                    IpfEfHandle pIpf,
                    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ipf.Utf8StringMarshaler")] string path,
                    EventCallbackDelegate callback,
                    IntPtr context,
                    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ipf.Utf8StringMarshaler")] string event_settings);

        /// <summary>
        /// Each delegate instance gets its own native thunk. Passing a new delegate that wraps the
        /// same method yields a different function pointer from the one that was registered.
        /// </summary>
        [DllImport("ClientApi", EntryPoint = "IpfUnregisterEvent", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IpfError IpfUnregisterEvent(
                    IpfEfHandle pIpf,
                    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ipf.Utf8StringMarshaler")] string path,
                    EventCallbackDelegate callback);

        /// <summary>
        /// Without a MarshalAs attribute, bool is marshaled as a 4-byte Win32 BOOL, so the native
        /// export must take a 4-byte integer, not a 1-byte bool.
        /// </summary>
        [DllImport("ClientApi", EntryPoint = "IpfSetValue_bool", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IpfError IpfSetValue_bool(
                    IpfEfHandle pIpf,
                    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ipf.Utf8StringMarshaler")] string path,
                    bool value);

        /// <summary>
        /// The value is always widened to a 64-bit long, so the native side receives 64 bits even
        /// though the entry point is named int.
        /// </summary>
        [DllImport("ClientApi", EntryPoint = "IpfSetValue_int", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IpfError IpfSetValue_int(
                    IpfEfHandle pIpf,
                    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ipf.Utf8StringMarshaler")] string path,
                    long value);

        /// <summary>
        /// Takes a 64-bit ulong, which mirrors the signed 64-bit overload above.
        /// </summary>
        [DllImport("ClientApi", EntryPoint = "IpfSetValue_uint", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IpfError IpfSetValue_uint(
                    IpfEfHandle pIpf,
                    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ipf.Utf8StringMarshaler")] string path,
                    ulong value);

        [DllImport("ClientApi", EntryPoint = "IpfSetValue_double", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IpfError IpfSetValue_double(
                    IpfEfHandle pIpf,
                    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ipf.Utf8StringMarshaler")] string path,
                    double value);

        /// <summary>
        /// The value string uses the same UTF-8 marshaler as the path, so non-ASCII text reaches
        /// the native side as UTF-8.
        /// </summary>
        [DllImport("ClientApi", EntryPoint = "IpfSetValue_string", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IpfError IpfSetValue_string(
                    IpfEfHandle pIpf,
                    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ipf.Utf8StringMarshaler")] string path,
                    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ipf.Utf8StringMarshaler")] string value);
        [DllImport("ClientApi", EntryPoint = "IpfGetCapabilitiesWithCallback", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IpfError IpfGetCapabilitiesWithCallback(
                    IpfEfHandle pIpf,
                    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ipf.Utf8StringMarshaler")] string path,
                    ResultHandler resultCallback);

       /// <summary>
       /// Returns IntPtr rather than string. If it were declared as string, the runtime would free
       /// the returned buffer with CoTaskMemFree after copying it. The caller has to turn the
       /// pointer into text itself.
       /// </summary>
       [DllImport("ClientApi", EntryPoint = "IpfGetLastErrorMessage", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
       internal static extern IntPtr IpfGetLastErrorMessage();

       /// <summary>
       /// Declared as IntPtr for the same reason as the error message above.
       /// </summary>
       [DllImport("ClientApi", EntryPoint = "IpfGetLastExceptionType", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
       internal static extern IntPtr IpfGetLastExceptionType();
    }

    /// <summary>
    /// Mirrors the externs one for one, dropping the WithCallback suffix and mapping
    /// RegisterEventWithSettings to RegisterEvent. Code that depends on this interface can
    /// therefore be given an implementation other than the native bindings.
    /// </summary>
    internal interface IExtensibleFrameworkProxy 
    {
        IpfError IpfCreate(string config, out IpfEfHandle pIpf);
        /// <summary>
        /// Keeps the raw-pointer parameter of the native destroy, so implementations receive the
        /// unwrapped handle value.
        /// </summary>
        void IpfDestroy(IntPtr pIpf);
        IpfError IpfGetProperties(IpfEfHandle pIpf, string propertiesConfig, ResultHandler resultHandler);
        IpfError IpfGetNode(IpfEfHandle pIpf, string path, ResultHandler resultHandler);
        IpfError IpfGetValue(IpfEfHandle pIpf, string path, ResultHandler resultHandler);
        IpfError IpfGetSchema(IpfEfHandle pIpf, string path, SchemaType schemaType, ResultHandler resultHandler);
        IpfError IpfQueryNode(IpfEfHandle pIpf, string path, ResultHandler resultHandler);
        IpfError IpfExecuteCommand(IpfEfHandle pIpf, string path, string command, ResultHandler resultHandler);
        /// <summary>
        /// The context and event_settings arguments pass straight through to the native
        /// registration. The delegate lifetime rule from the extern declaration applies to
        /// implementations as well.
        /// </summary>
        IpfError IpfRegisterEvent(IpfEfHandle pIpf, string path, EventCallbackDelegate callback, IntPtr context, string event_settings);
        IpfError IpfUnregisterEvent(IpfEfHandle pIpf, string path, EventCallbackDelegate callback);
        IpfError IpfSetValue_bool(IpfEfHandle pIpf, string path, bool value);
        IpfError IpfSetValue_int(IpfEfHandle pIpf, string path, long value);
        IpfError IpfSetValue_uint(IpfEfHandle pIpf, string path, ulong value);
        IpfError IpfSetValue_double(IpfEfHandle pIpf, string path, double value);
        IpfError IpfSetValue_string(IpfEfHandle pIpf, string path, string value);
        IpfError IpfGetCapabilities(IpfEfHandle pIpf, string path, ResultHandler resultHandler);
        /// <summary>
        /// Returns the unconverted native pointer, so each caller decodes the text itself.
        /// </summary>
        IntPtr IpfGetLastErrorMessage();
        IntPtr IpfGetLastExceptionType();
    }

    /// <summary>
    /// The Cdecl attribute gives the function pointer handed to native code the same calling
    /// convention as the imports. The custom marshaler decodes the incoming UTF-8 result into a
    /// managed string before the handler body runs.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void ResultHandler(
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ipf.Utf8StringMarshaler")] string result);
}
