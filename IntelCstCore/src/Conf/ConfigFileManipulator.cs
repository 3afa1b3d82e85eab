/*
 * Reads and writes configuration as JSON on streams the caller supplies, and falls back along a
 * chain of defaults when a read fails. If LoadConfigFromStream cannot parse its stream, SYSTEM
 * settings come from the install directory's ServiceSettings.json. Other settings first try the
 * file manager's default stream, then that file, and finally a new ConfigurationFeatures. Every
 * parse takes the read side, and every write the write side, of one static lock, so within the
 * process a write never overlaps a parse.
 */
using Intel.Cst.Client;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Intel.Cst.Core.Conf;

internal class ConfigFileManipulator : IConfigFileManipulator
{
    private readonly ILogger<ConfigFileManipulator> logger;
    private readonly IFileManager fileManager;
    private readonly IConfigDirectoryManager directoryManager;
    /// <summary>
    /// Static, so all instances share it. A failed parse releases it in its finally before any
    /// fallback runs, which lets the nested default loads take the read lock again.
    /// </summary>
    private static readonly ReaderWriterLockSlim configFileLocker = new();

    public ConfigFileManipulator(ILogger<ConfigFileManipulator> logger, IFileManager fileManager, IConfigDirectoryManager directoryManager)
    {
        this.logger = logger;
        this.fileManager = fileManager;
        this.directoryManager = directoryManager;
    }

    public ConfigurationFeatures LoadConfigFromStream(SettingsAccessType settingsAccessType, FileStream targetFileStream)
    {
        ConfigurationFeatures resultConfigFeatures;
        // Used only to label the log message: SYSTEM reads as "global", any other value as "user".
        var settingsTypeAsString = settingsAccessType == SettingsAccessType.SYSTEM ? "global" : "user";

        try
        {
            resultConfigFeatures = GetFeaturesFromFile(targetFileStream);
        }
        catch (Exception e)
        {
            logger.LogError($"{nameof(ConfigFileManipulator)}.{nameof(LoadConfigFromStream)}() Unable to load {settingsTypeAsString} configuration file! Resetting the configuration. Exception: {e}");
            resultConfigFeatures = GetDefaultFeatures(settingsAccessType);
        }
        return resultConfigFeatures;
    }

    private ConfigurationFeatures GetDefaultFeatures(SettingsAccessType settingsAccessType)
    {
        // SYSTEM goes straight to the install directory file, while any other type first tries the
        // file manager's default stream.
        ConfigurationFeatures defaultFeatures = settingsAccessType == SettingsAccessType.SYSTEM ? GetDefaultsFromWelnobexImageConfigFile() : GetDefaultsFromGlobalConfigFile();
        return defaultFeatures;
    }

    private ConfigurationFeatures GetDefaultsFromGlobalConfigFile()
    {
        ConfigurationFeatures defaultFeatures;
        try
        {
            using FileStream defaultServiceFileStream = fileManager.GetDefaultStream().Stream;
            defaultFeatures = GetFeaturesFromFile(defaultServiceFileStream);
        }
        catch (Exception e)
        {
            logger.LogError($"{nameof(ConfigFileManipulator)}.{nameof(LoadConfigFromStream)}() Unable to load default configuration file! Resetting from install image. Exception: {e}");
            defaultFeatures = GetDefaultsFromWelnobexImageConfigFile();
        }
        return defaultFeatures;
    }

    private ConfigurationFeatures GetDefaultsFromWelnobexImageConfigFile()
    {
        ConfigurationFeatures defaultFeatures;
        try
        {
            var defaultPath = System.IO.Path.Join(directoryManager.GetInstallPath(), "ServiceSettings.json");
            // The open below uses FileShare.None, so another open handle on the file makes it
            // throw. Any failure here, including a missing file, ends at a default-constructed
            // ConfigurationFeatures.
            var originalPath = new FileInfo(defaultPath);
#pragma warning disable CA1416
            using FileStream defaultServiceFileStream = originalPath.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            defaultFeatures = GetFeaturesFromFile(defaultServiceFileStream);
#pragma warning restore CA1416
        }
        catch (Exception e)
        {
            logger.LogError($"{nameof(ConfigFileManipulator)}.{nameof(LoadConfigFromStream)}() Unable to load install configuration file! Install is likely corrupted. Using internal defaults. Exception: {e}");
            defaultFeatures = new ConfigurationFeatures();
        }
        return defaultFeatures;
    }

    private static ConfigurationFeatures GetFeaturesFromFile(Stream file)
    {
        // Parses can run together but wait for any write in progress; finally releases the lock
        // even when reading or parsing throws.
        configFileLocker.EnterReadLock();
        try
        {
            using StreamReader stream = new(file, encoding: null, detectEncodingFromByteOrderMarks: true, -1, leaveOpen: true);
            // Because of leaveOpen, disposing the reader leaves the caller's stream open.
            // Resetting Position to 0 lets the caller use the same stream again from its start.
            string contents = stream.ReadToEnd();
            file.Position = 0;
            var obj = JsonConvert.DeserializeObject<ConfigurationFeatures>(contents);
            // A null result, for example from the JSON literal null, becomes an exception, so the
            // callers' catch blocks apply their fallbacks.
            if (obj == null)
            {
                throw new JsonSerializationException("Unable to convert features!");
            }
            return obj;
        }
        finally
        {
            configFileLocker.ExitReadLock();
        }
    }

    public void WriteConfigToStream(ConfigurationFeatures newFeatures, FileStream file)
    {
        configFileLocker.EnterWriteLock();
        try
        {
            // Disposing the writer at the end of this block flushes the buffered text into the
            // file before the finally releases the write lock.
            using (StreamWriter stream = new(file, encoding: null, -1, leaveOpen: true))
            {
                string serializedFeatures = JsonConvert.SerializeObject(newFeatures, Formatting.Indented);
                // The JSON is serialized before this truncation, so a serialization failure leaves
                // the file as it was. Truncating to zero also moves the position to 0, so the new
                // text replaces the old instead of following it.
                file.SetLength(0);
                stream.Write(serializedFeatures);
            }
        }
        catch (Exception e)
        {
            logger.LogError($"{nameof(ConfigFileManipulator)}.{nameof(WriteConfigToStream)}() Unable to save settings to file: {e}");
            throw new ErrorException(new Error { ErrorType = ErrorType.SETTINGS_FILE_WRITE_ERROR, Description = "Unable to write settings to file" });
        }
        finally
        {
            configFileLocker.ExitWriteLock();
        }
    }
}
