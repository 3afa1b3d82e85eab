using System;

namespace Intel.Cst.Ipc
{
    /// <summary>
    /// Thrown when the service refuses the client's SDK version during the handshake.
    /// </summary>
    class SdkMismatchException : Exception
    {
        public string ServiceSdkVersion { get; }
        public string ClientSdkVersion { get; }

        public SdkMismatchException(string serviceSdkVersion, string clientSdkVersion)
          : base("Client SDK version " + clientSdkVersion + " is not compatible with service SDK version " + serviceSdkVersion + "!")
        {
            ServiceSdkVersion = serviceSdkVersion;
            ClientSdkVersion = clientSdkVersion;
        }
    }
}
