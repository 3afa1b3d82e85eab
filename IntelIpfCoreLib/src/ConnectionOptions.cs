using System.Runtime.InteropServices;

namespace Intel.Ipf.CoreLib
{
    /// <summary>
    /// Class containing the various options for a connection to the intel platform framework
    /// </summary>
    public class ConnectionOptions
    {
        /// <summary>
        /// Revision version 1 identifier
        /// </summary>
        public const uint IPF_SESSIONINFO_REVISION_V1 = 1;
        /// <summary>
        /// IPF revision of this connection options
        /// </summary>
        public uint Revision { get; set; }
        /// <summary>
        /// Application name
        /// </summary>
        public string AppName { get; set; }
        /// <summary>
        /// Application version, to be displayed
        /// </summary>
        public string AppVersion { get; set; }
        /// <summary>
        /// Application description, to be displayed
        /// </summary>
        public string AppDescription { get; set; }
        /// <summary>
        /// Application introduction, to be displayed
        /// </summary>
        public string AppIntro { get; set; }
        /// <summary>
        /// Specify the server address
        /// </summary>
        public string ServerAddr { get; set; }
        /// <summary>
        /// The IPF Sdk version
        /// </summary>
        public string SdkVersion { get; set; }       

        /// <summary>
        /// Converts these options into the session information the native IPF core takes
        /// </summary>
        public IpfSessionInfo ToC()
        {
            return new IpfSessionInfo
            {
                revision = Revision,
                appName = AppName,
                appVersion = AppVersion,
                appDescription = AppDescription,
                appIntro = AppIntro,
                serverAddr = ServerAddr,
                sdkVersion = SdkVersion
            };
        }
    }

    /// <summary>
    /// Native session information; the IPF core fills in <see cref="sdkVersion"/>
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public class IpfSessionInfo
    {
        public uint revision;
        public string appName;
        public string appVersion;
        public string appDescription;
        public string appIntro;
        public string serverAddr;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string sdkVersion;
    }
}
