using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Ipf
{
    /// <summary>
    /// Class encapsulating a native C++ IPF Extensible Framework's native C wrapper method proxies.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class ExtensibleFrameworkProxy : IExtensibleFrameworkProxy
    {
        /// <summary>
        /// Native method proxy for calling the native C++ framework to construct a JSON client API object instance.
        /// </summary>
        /// <param name="config">
        /// JSON object containing the configuration for the new object instance.
        /// </param>
        /// <param name="pIpf">
        /// Returned native framework handle object.
        /// </param>
        /// <returns>
        /// Indication of native operation completion or error status.
        /// </returns>
        public IpfError IpfCreate(String config, out IpfEfHandle pIpf)
        {
            // ClientApiJson obtains this class through ProxyFactory, which can supply any other
            // IExtensibleFrameworkProxy. Each method only forwards to ExtensibleFrameworkWrapper.
            // The marshaler creates the out handle even when the call fails.
            return ExtensibleFrameworkWrapper.IpfCreate(config, out pIpf);
        }

        /// <summary>
        /// Native method proxy for calling the native C++ framework to destroy a JSON client API object instance.
        /// </summary>
        /// <param name="pIpf">Handle to JSON client API object instance to free up native resources for.</param>
        public void IpfDestroy(IntPtr pIpf)
        {
            // Takes a raw pointer rather than the SafeHandle. IpfEfHandle.ReleaseHandle calls the
            // wrapper directly and does not use this method.
            ExtensibleFrameworkWrapper.IpfDestroy(pIpf);
        }

        /// <summary>
        /// Native method proxy for calling the native C++ framework to pass properties to the underlying provider for the given client instance.
        /// </summary>
        /// <param name="pIpf">Handle to JSON client API object instance to use to interact with the native framework.</param>
        /// <param name="propertiesConfig">Optional configuration string to pass onto the properties consumer component.</param>
        /// <returns>Indication of native operation completion or error status.</returns>
        public IpfError IpfGetProperties(IpfEfHandle pIpf, String propertiesConfig, ResultHandler resultHandler)
        {
            // The *WithCallback entry points deliver the JSON text through resultHandler. The
            // return value carries only the status code.
            return ExtensibleFrameworkWrapper.IpfGetPropertiesWithCallback(pIpf, propertiesConfig, resultHandler);
        }

        /// <summary>
        /// Native method proxy for calling the native C++ framework to get the node at a given path to the result event handler.
        /// </summary>
        /// <param name="pIpf">Handle to JSON client API object instance to use to interact with the native framework.</param>
        /// <param name="path">Full path to get node for.</param>
        /// <returns>Indication of native operation completion or error status.</returns>
        public IpfError IpfGetNode(IpfEfHandle pIpf, String path, ResultHandler resultHandler)
        {
            return ExtensibleFrameworkWrapper.IpfGetNodeWithCallback(pIpf, path, resultHandler);
        }

        /// <summary>
        /// Native method proxy for calling the native C++ framework to get value on a given path to the result result event handler.
        /// </summary>
        /// <param name="pIpf">Handle to JSON client API object instance to to use to interact with the native framework.</param>
        /// <param name="path">Full path to query node for.</param>
        /// <returns>Indication of native operation completion or error status.</returns>
        public IpfError IpfGetValue(IpfEfHandle pIpf, String path, ResultHandler resultHandler)
        {
            return ExtensibleFrameworkWrapper.IpfGetValueWithCallback(pIpf, path, resultHandler);
        }

        /// <summary>
        /// Native method proxy for calling the native C++ framework to get node's schema at a given path to the result result event handler.
        /// </summary>
        /// <param name="pIpf">Handle to JSON client API object instance to to use to interact with the native framework.</param>
        /// <param name="path">Full path to query node for.</param>
        /// <returns>Indication of native operation completion or error status.</returns>
        public IpfError IpfGetSchema(IpfEfHandle pIpf, String path, SchemaType schemaType, ResultHandler resultHandler)
        {
            return ExtensibleFrameworkWrapper.IpfGetSchemaWithCallback(pIpf, path, schemaType, resultHandler);
        }

        /// <summary>
        /// Native method proxy for calling the native C++ framework to query for nodes at a given path to the result result event handler.
        /// </summary>
        /// <param name="pIpf">Handle to JSON client API object instance to to use to interact with the native framework.</param>
        /// <param name="path">Full path to query node for.</param>
        /// <returns>Indication of native operation completion or error status.</returns>
        public IpfError IpfQueryNode(IpfEfHandle pIpf, String path, ResultHandler resultHandler)
        {
            return ExtensibleFrameworkWrapper.IpfQueryNodeWithCallback(pIpf, path, resultHandler);
        }

        /// <summary>
        /// Native method proxy for calling the native C++ framework to execute a command on a given node path to the result result event handler.
        /// </summary>
        /// <param name="pIpf">Handle to JSON client API object instance to to use to interact with the native framework.</param>
        /// <param name="path">Full path to the node to execute the command on.</param>
        /// <param name="command">Command configuration and command name to execute for the node.</param>
        /// <returns>Indication of native operation completion or error status.</returns>
        public IpfError IpfExecuteCommand(IpfEfHandle pIpf, String path, String command, ResultHandler resultHandler)
        {
            return ExtensibleFrameworkWrapper.IpfExecuteCommandWithCallback(pIpf, path, command, resultHandler);
        }

        /// <summary>
        /// event_settings is JSON text. ClientApiJson sends "{}" when no settings are given.
        /// </summary>
        public IpfError IpfRegisterEvent(IpfEfHandle pIpf, String path, EventCallbackDelegate callback, IntPtr context, String event_settings)
        {
            return ExtensibleFrameworkWrapper.IpfRegisterEventWithSettings(pIpf, path, callback, context, event_settings);
        }

        /// <summary>
        /// The path and delegate are the ones given at registration.
        /// </summary>
        public IpfError IpfUnregisterEvent(IpfEfHandle pIpf, String path, EventCallbackDelegate callback)
        {
            return ExtensibleFrameworkWrapper.IpfUnregisterEvent(pIpf, path, callback);
        }

        /// <summary>
        /// Each value type has its own native setter, so no conversion happens on the managed side.
        /// </summary>
        public IpfError IpfSetValue_bool(IpfEfHandle pIpf, String path, Boolean value)
        {
            return ExtensibleFrameworkWrapper.IpfSetValue_bool(pIpf, path, value);
        }

        /// <summary>
        /// Int64 and UInt64 stay separate, so each keeps its full range. For example,
        /// 18446744073709551615 fits only the unsigned setter, and -1 fits only this one.
        /// </summary>
        public IpfError IpfSetValue_int(IpfEfHandle pIpf, String path, Int64 value)
        {
            return ExtensibleFrameworkWrapper.IpfSetValue_int(pIpf, path, value);
        }

        public IpfError IpfSetValue_uint(IpfEfHandle pIpf, String path, UInt64 value)
        {
            return ExtensibleFrameworkWrapper.IpfSetValue_uint(pIpf, path, value);
        }

        /// <summary>
        /// The double goes to native code unchanged, including NaN and infinities.
        /// </summary>
        public IpfError IpfSetValue_double(IpfEfHandle pIpf, String path, Double value)
        {
            return ExtensibleFrameworkWrapper.IpfSetValue_double(pIpf, path, value);
        }

        public IpfError IpfSetValue_string(IpfEfHandle pIpf, String path, String value)
        {
            return ExtensibleFrameworkWrapper.IpfSetValue_string(pIpf, path, value);
        }

        public IpfError IpfGetCapabilities(IpfEfHandle pIpf, String path, ResultHandler resultHandler)
        {
            return ExtensibleFrameworkWrapper.IpfGetCapabilitiesWithCallback(pIpf, path, resultHandler);
        }

        #region Error Management
        /// <summary>
        /// Native method proxy for calling the native C++ framework to get the last error message that was set on the calling thread.
        /// </summary>
        /// <returns>Pointer to null-terminated CStr (encoded in UTF-8).</returns>
        public IntPtr IpfGetLastErrorMessage()
        {
            // Per-thread state. Read it before any other native call on the same thread. The
            // pointer is decoded by ClientApiJson.CheckError, never freed here.
            return ExtensibleFrameworkWrapper.IpfGetLastErrorMessage();
        }

        /// <summary>
        /// Native method proxy for calling the native C++ framework to get the last exception type of the error that was set on the 
        /// calling thread or null.
        /// </summary>
        /// <returns>Pointer to null-terminated CStr (encoded in UTF-8) or null.</returns>
        public IntPtr IpfGetLastExceptionType()
        {
            // Unlike the error message, this may be zero, and callers must handle that.
            return ExtensibleFrameworkWrapper.IpfGetLastExceptionType();
        }
        #endregion
    }
}
