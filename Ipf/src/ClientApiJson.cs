#nullable enable

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;

namespace Ipf
{
    /// <summary>
    /// The JSON Client API provides the simplest interface to interact with IPF providers. The main data structure of IPF is a graph, 
    /// consisting of numerous interconnected nodes. Nodes can be simple or computational. Simple nodes do not do any processing on their inputs 
    /// and return values simply 1:1. Computational nodes do processing on their inputs and allow for mathematical operations to occur on one or 
    /// more simple (or computational) nodes.
    /// 
    /// <para>
    /// This API allows constructing a new JSON client instance, performing operations against an IPF Provider (such as querying and 
    /// getting/setting the values of nodes), and execute built-in or custom commands implemented by any IPF Provider.
    /// </para>
    /// 
    /// <para>
    /// This client API is thread-safe, and thus all calls to this API object will be thread-safe.
    /// </para>
    /// </summary>
    public class ClientApiJson : IIpfEfClient, IDisposable
    {
        /// <summary>
        /// Maximum length of the managed error string message to convert from native string to managed string.
        /// </summary>
        private const int MAX_ERROR_MESSAGE_LENGTH = 2048;
        
        /// <summary>
        /// Maximum length of the managed exception string message to convert from native string to managed string.
        /// </summary>
        private const int MAX_EXCEPTION_TYPE_LENGTH = 256;
        
        /// <summary>
        /// External native framework proxy object to use for interacting with the external IPF native framework.
        /// </summary>
        private readonly IExtensibleFrameworkProxy proxy;
        
        /// <summary>
        /// Handle to the native framework-supplied context object representing this object's state.
        /// </summary>
        private readonly IpfEfHandle ipf;

        /// <summary>
        /// Disposal status flag indicating whether this object has been disposed or not.
        /// </summary>
        private volatile bool disposedValue;

        /// <summary>
        /// Function factory used to create proxy instances to interact with the IPF framework.
        /// </summary>
        internal static Func<IExtensibleFrameworkProxy> ProxyFactory = () => new ExtensibleFrameworkProxy();

        /// <summary>
        /// Check the result of native IPF calls and throw an appropriate managed exception object if an error has been indicated.
        /// </summary>
        /// <param name="result">Result/error code returned by the native IPF calls.</param>
        /// <exception cref="IpfException">Thrown if an error condition was detected.</exception>
        private void CheckError(IpfError result)
        {
            // A successful call never reads the native last-error state.
            if (result == IpfError.IPF_ERR_OK)
            {
                return;
            }

            // Both strings come from the calling thread's last-error state. This method must run
            // on the same thread right after the failing call, before any other native call
            // replaces that state.
            String error;
            String ipfException;
            
            try
            {
                error = UnmanagedStringUtilities.PtrToStringUtf8(proxy.IpfGetLastErrorMessage(), MAX_ERROR_MESSAGE_LENGTH);
                // The exception type pointer may be zero. PtrToStringUtf8 throws for a zero
                // pointer, for malformed UTF-8, and for text that reaches the length limit; all of
                // these end in the catch below.
                ipfException = UnmanagedStringUtilities.PtrToStringUtf8(proxy.IpfGetLastExceptionType(), MAX_EXCEPTION_TYPE_LENGTH);
            }
            catch (Exception ex)
            {
                // Here the native code in result is replaced by IPF_ERR_UNKNOWN, and the message
                // is the conversion failure text. For example, a 2048-byte native message ends
                // here because the limit is 2048.
                throw new IpfException(IpfError.IPF_ERR_UNKNOWN, ex.ToString());
            }

            Func<IpfError, String, IpfException> getException;

            // ipfException cannot be null here, because a zero pointer already threw above.
            if (ExceptionMap.UnmanagedToManagedExceptionMap.TryGetValue(ipfException, out getException))
            {
                throw getException(result, error);
            }
            else
            {
                throw new IpfException(result, error);
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposedValue)
            {
                throw new ObjectDisposedException("ClientApiJson");
            }
        }

        private static JArray StringToJArray(String? str)
        {
            // Empty text, whitespace-only text and the literal "null" become an empty array, so
            // QueryNode never returns null. The other two helpers return null for the same input.
            // Malformed JSON throws a Newtonsoft parse exception without wrapping.
            if (String.IsNullOrEmpty(str?.Trim()) || str == "null")
            {
                return new JArray();
            }
            
            return JArray.Parse(str);
        }

        private static JToken? StringToJToken(String? str)
        {
            if (String.IsNullOrEmpty(str?.Trim()) || str == "null")
            {
                return null;
            }

            return JToken.Parse(str);
        }

        private static JObject? StringToJObject(String? str)
        {
            if (String.IsNullOrEmpty(str?.Trim()) || str == "null")
            {
                return null;
            }

            // Valid JSON that is not an object, such as an array, also throws here.
            return JObject.Parse(str);
        }

        /// <summary>
        /// Construct an IPF JSON Client API object instance, necessary to interact with IPF providers.
        /// </summary>
        public ClientApiJson()
        {
            // ProxyFactory is read once per instance. Replacing it later does not affect instances
            // that already exist.
            proxy = ProxyFactory();
            
            // The default configuration is sent as an empty string, not as null.
            IpfError result = proxy.IpfCreate(String.Empty, out ipf);
            // On failure the constructor throws, so no instance reaches the caller. Its finalizer
            // only runs Dispose(false), which does not touch ipf.
            CheckError(result);
        }

        /// <summary>
        /// Construct an IPF JSON Client API object instance, necessary to interact with IPF providers.
        /// </summary>
        /// <param name="config">
        /// JSON object containing the configuration for the new object instance.
        /// </param>
        /// <exception cref="IpfException">
        /// Thrown when an error condition is encountered during the operation.
        /// </exception>
        public ClientApiJson(JObject config)
        {
            proxy = ProxyFactory();

            // A null config is not rejected. JsonConvert serializes it to the text "null".
            String json_config = JsonConvert.SerializeObject(config);

            IpfError result = proxy.IpfCreate(json_config, out ipf);
            CheckError(result);
        }

        /// <inheritdoc/>
        public JArray QueryNode(String path)
        {
            // Argument checks come before ThrowIfDisposed, so a null argument raises
            // ArgumentNullException even after disposal. The same order is used in every method.
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            ThrowIfDisposed();

            // The handler's value is read as soon as the native call returns, so the handler must
            // run before that return. If it never runs, result stays null and the method returns
            // an empty array.
            String? result = null;

            IpfError error = proxy.IpfQueryNode(ipf, path, (String ipfResult) => { result = ipfResult; });
            CheckError(error);

            return StringToJArray(result);
        }

        /// <inheritdoc/>
        public JToken? GetNode(String path)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            ThrowIfDisposed();

            String? result = null;

            IpfError error = proxy.IpfGetNode(ipf, path, (String ipfResult) => { result = ipfResult; });
            CheckError(error);

            return StringToJToken(result);
        }

        /// <inheritdoc/>
        public JToken? GetProperties(String propertiesConfig = "")
        {
            if (propertiesConfig is null)
            {
                throw new ArgumentNullException(nameof(propertiesConfig));
            }

            ThrowIfDisposed();

            String? result = null;

            // The default empty string is passed through as is; only null is rejected.
            IpfError error = proxy.IpfGetProperties(ipf, propertiesConfig, (String ipfResult) => { result = ipfResult; }); ;
            CheckError(error);

            return StringToJToken(result);
        }

        /// <inheritdoc/>
        public JToken? GetValue(String path)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            ThrowIfDisposed();

            String? result = null;

            IpfError error = proxy.IpfGetValue(ipf, path, (String ipfResult) => { result = ipfResult; });
            CheckError(error);

            return StringToJToken(result);
        }

        /// <inheritdoc/>
        public JObject? GetSchema(String path, SchemaType schemaType)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            // This rejects integers cast to SchemaType that match no named member, before they
            // reach native code.
            if (!Enum.IsDefined(typeof(SchemaType), schemaType))
            {
                throw new InvalidEnumArgumentException(nameof(schemaType), (int)schemaType, typeof(SchemaType));
            }

            ThrowIfDisposed();

            String? result = null;

            IpfError error = proxy.IpfGetSchema(ipf, path, schemaType, (String ipfResult) => { result = ipfResult;});
            CheckError(error);

            return StringToJObject(result);
        }

        /// <inheritdoc/>
        public JObject? ExecuteCommand(String path, JObject command)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            if (command is null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            ThrowIfDisposed();

            String? result = null;

            // The command is sent as JObject.ToString() text, which is indented JSON.
            IpfError error = proxy.IpfExecuteCommand(ipf, path, command.ToString(), (String ipfResult) => { result = ipfResult; });
            CheckError(error);

            return StringToJObject(result);
        }

        /// <inheritdoc/>
        public void RegisterEvent(String path, EventCallbackDelegate cb, IntPtr context = default, JObject? event_settings = null)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            if (cb is null)
            {
                throw new ArgumentNullException(nameof(cb));
            }

            // Missing settings are sent as "{}".
            if (event_settings is null)
            {
                event_settings = new JObject();
            }

            ThrowIfDisposed();

            // Native code keeps only a function pointer to cb, and the runtime does not keep the
            // delegate alive for it. The caller must keep cb referenced until UnregisterEvent.
            // context is handed back unchanged on each callback.
            CheckError(proxy.IpfRegisterEvent(ipf, path, cb, context, event_settings.ToString()));
        }

        /// <inheritdoc/>
        public void SetValue(String path, Int64 value)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            ThrowIfDisposed();

            // Overload resolution decides the native setter. SetValue(p, 5) binds here because int
            // converts to Int64, while SetValue(p, 5UL) binds to the UInt64 overload.
            CheckError(proxy.IpfSetValue_int(ipf, path, value));
        }

        /// <inheritdoc/>
        public void SetValue(String path, UInt64 value)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            ThrowIfDisposed();

            CheckError(proxy.IpfSetValue_uint(ipf, path, value));
        }

        /// <inheritdoc/>
        public void SetValue(String path, Boolean value)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            ThrowIfDisposed();

            CheckError(proxy.IpfSetValue_bool(ipf, path, value));
        }

        /// <inheritdoc/>
        public void SetValue(String path, Double value)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            ThrowIfDisposed();

            CheckError(proxy.IpfSetValue_double(ipf, path, value));
        }

        /// <inheritdoc/>
        public void SetValue(String path, String value)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            ThrowIfDisposed();

            CheckError(proxy.IpfSetValue_string(ipf, path, value));
        }

        /// <inheritdoc/>
        public void UnregisterEvent(String path, EventCallbackDelegate cb)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            if (cb is null)
            {
                throw new ArgumentNullException(nameof(cb));
            }

            ThrowIfDisposed();

            CheckError(proxy.IpfUnregisterEvent(ipf, path, cb));
        }

        /// <inheritdoc/>
        public JToken? GetCapabilities(String path)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            ThrowIfDisposed();

            String? result = null;

            IpfError error = proxy.IpfGetCapabilities(ipf, path, (String r) => { result = r;});
            CheckError(error);

            return StringToJToken(result);
        }

        /// <summary>
        /// Method used explicitly to destroy IPF client API object instances.
        /// </summary>
        /// <param name="disposing">
        /// This object will be disposed if this is true, otherwise the dispose method just returns without doing anything.
        /// </param>
        protected virtual void Dispose(Boolean disposing)
        {
            // Repeated calls do nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Only an explicit Dispose releases the handle here. On the finalizer path the
                    // SafeHandle's own critical finalizer releases it.
                    ipf.Dispose();
                }
                
                // Set on both paths, so every later call throws ObjectDisposedException.
                disposedValue = true;
            }
        }

        /// <summary>
        /// Destructor method invoked implicitly by runtime garbage collection to free resources and teardown managed resource used by
        /// object instances.
        /// </summary>
        ~ClientApiJson()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: false);
        }

        /// <summary>
        /// Dispose method invoked explicitly by clients to free up resources and teardown managed resource used by object instances.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            // After an explicit Dispose the finalizer would have nothing left to do.
            GC.SuppressFinalize(this);
        }
    }
}
