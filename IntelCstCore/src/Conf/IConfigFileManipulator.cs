/*
 * Declares reading configuration features from an open file stream for a given settings access
 * type, and writing them back to a stream.
 */
using Intel.Cst.Client;
using System.IO;

namespace Intel.Cst.Core.Conf
{
    interface IConfigFileManipulator
    {
        ConfigurationFeatures LoadConfigFromStream(SettingsAccessType settingsAccessType, FileStream targetFileStream);
        void WriteConfigToStream(ConfigurationFeatures newFeatures, FileStream file);
    }
}
