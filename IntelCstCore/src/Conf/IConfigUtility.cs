/*
 * Declares asynchronous operations to set one feature property or read a feature's options for a
 * requesting user and settings mode, and to make either the defaults or a given user's settings
 * the active configuration.
 */
using Intel.Cst.Client;
using System.Threading.Tasks;


namespace Intel.Cst.Core.Conf
{
    internal interface IConfigUtility
    {
        Task SetOption(string requestorUsername, FeatureType featureType, FeatureProperty featureProperty, object propertyValue, SettingsAccessType settingsMode);
        Task<object> GetOptions(string requestorUsername, FeatureType featureType, SettingsAccessType settingsMode);
        Task SetActiveConfigFromDefaults();
        Task SetActiveConfigFromUser(string username);
    }
}
