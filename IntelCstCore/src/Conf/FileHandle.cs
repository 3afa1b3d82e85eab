namespace Intel.Cst.Core.Conf
{
    using System.IO;

    /// <summary>
    /// Name and FileStream for a settings file
    /// </summary>
    public class FileHandle
    {
        /// <summary>
        /// Name of the settings file
        /// </summary>
        public readonly string Name;

        /// <summary>
        /// FileStream of the settings file
        /// </summary>
        public readonly FileStream Stream;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileHandle"/> class
        /// </summary>
        /// <param name="name">Name of the settings file</param>
        /// <param name="stream">FileStream of the settings file</param>
        public FileHandle(string name, FileStream stream)
        {
            // The handle does not dispose the stream; whoever receives it must dispose Stream.
            // FileManager uses "default", "active", or the user name.
            this.Name = name;
            this.Stream = stream;
        }
    }
}
