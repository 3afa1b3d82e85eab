/*
 * Creates the named pipe server stream for the transport, choosing how by platform. On Windows the
 * stream comes from WindowsNativeNamedPipeServer with a callback that adds one allow rule: read
 * and write for Authenticated Users, or for the built-in Administrators group when adminOnly is
 * set. Elsewhere it is a plain asynchronous byte-mode stream, and adminOnly throws
 * NotImplementedException.
 */
using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Intel.Cst.Ipc
{
    internal class NamedPipeServerStreamFactory : INamedPipeServerStreamFactory
    {
        private NamedPipeServerStream GetWindowsPipeServer(string pipeName, int maxConnections, bool adminOnly)
        {
            Action<PipeSecurity> securityApplicator = adminOnly ? administratorApplicator : authenticatedUserApplicator;

            var serverStream = WindowsNativeNamedPipeServer.GetPipeServer(pipeName, maxConnections, securityApplicator);

            return serverStream;
        }

        /// <summary>
        /// Grants ReadWrite to the well-known Authenticated Users SID; the null domain argument is
        /// accepted for this well-known SID type.
        /// </summary>
        private readonly Action<PipeSecurity> authenticatedUserApplicator =
            (pipeSecurity) =>
            {
                pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            };
        
        /// <summary>
        /// Grants ReadWrite only to the well-known built-in Administrators SID.
        /// </summary>
        private readonly Action<PipeSecurity> administratorApplicator = 
            (pipeSecurity) => {
                pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            };
        
        private NamedPipeServerStream GetLinuxPipeServer(string pipeName, int maxConnections, bool adminOnly)
        {
            //See https://github.com/dotnet/runtime/issues/16874 - unsupported on Linux currently
            if (adminOnly)
            {
                throw new NotImplementedException();
            }

            // Message mode is not supported on Unix sockets; messages are lines, so bytes suffice.
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, maxConnections, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        /// <summary>
        /// Every non-Windows platform, not only Linux, takes the GetLinuxPipeServer path.
        /// </summary>
        public NamedPipeServerStream GetNamedPipeServer(string pipeName = "IntelCstServicePipe", int maxConnections = 1, bool adminOnly = false)
        {
            NamedPipeServerStream stream;
            
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                stream = GetWindowsPipeServer(pipeName, maxConnections, adminOnly);
            }
            else
            {
                stream = GetLinuxPipeServer(pipeName, maxConnections, adminOnly);
            }

            return stream;
        }

    }
}
