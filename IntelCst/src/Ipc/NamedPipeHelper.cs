using System.IO;
using System.Runtime.InteropServices;

namespace Intel.Cst.Ipc
{
    /// <summary>
    /// Tells whether a local pipe exists: on Windows in the pipe namespace, elsewhere as the Unix
    /// socket file that .NET creates for the pipe name.
    /// </summary>
    class NamedPipeHelper : INamedPipeHelper
    {
        public bool LocalNamedPipeExists(string pipeName)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return File.Exists(@"\\.\pipe\" + pipeName);
            }

            return File.Exists(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName));
        }
    }
}
