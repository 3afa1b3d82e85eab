using System;
using Intel.Cst.Client;

namespace Intel.Cst.Ipc
{
    /// <summary>
    /// A client SDK is compatible when its major and minor versions equal the service's; the
    /// revision may differ either way, since settings fields carry their MinSdkVersion.
    /// </summary>
    class SdkVersionChecker : ISdkVersionChecker
    {
        public bool SdkVersionCompatible(String clientSdkVersion)
        {
            return Version.TryParse(clientSdkVersion, out Version clientVersion)
                && clientVersion.Major == SdkVersion.MajorVersion
                && clientVersion.Minor == SdkVersion.MinorVersion;
        }
    }
}
