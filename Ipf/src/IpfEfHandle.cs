#nullable enable

using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

namespace Ipf
{
    /// <summary>
    /// Class encapsulating a handle (pointer) to a native C++ IPF framework object.
    /// </summary>
    internal class IpfEfHandle : SafeHandle
    {
        /// <summary>
        /// The interop marshaler needs this parameterless constructor to create the instance for
        /// IpfCreate's out parameter. ownsHandle true makes ReleaseHandle run.
        /// </summary>
        protected IpfEfHandle() : base(IntPtr.Zero, true)
        {
        }

        /// <summary>
        /// Indicate whether the native C++ IPF framework object has been released/freed (disposed) or not.
        /// </summary>
        public override Boolean IsInvalid => handle == IntPtr.Zero;

        /// <summary>
        /// Method invoked to release any native C++ IPF framework object freeing it from use.
        /// </summary>
        /// <returns>True if release was successful, false otherwise.</returns>
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        protected override Boolean ReleaseHandle()
        {
            // Calls the wrapper directly, not a proxy, so a replaced ProxyFactory does not change
            // how the handle is released. Zero handles never get here, because IsInvalid skips
            // them.
            ExtensibleFrameworkWrapper.IpfDestroy(handle);
            handle = IntPtr.Zero;
            return true;
        }
    }
}
