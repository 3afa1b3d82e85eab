/*
 * Declares access to configuration file handles: the default one, one per user, and all user ones
 * together, with a constant naming the default settings file.
 */
using System.Collections.Generic;

namespace Intel.Cst.Core.Conf
{
    public interface IFileManager
    {
        public const string DEFAULT_CONFIG_FILE = "ServiceSettings.json";
        FileHandle GetDefaultStream();
        FileHandle GetUserStream(string username);
        List<FileHandle> GetAllUserStreams();
    }
}
