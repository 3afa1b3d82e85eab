/*
 * A factory builds a notification tracker from a source type, an event type and a feature type.
 * Each tracker then sends its feature's active or inactive notice, and each send takes an optional
 * force flag that defaults to false.
 */
using System.Threading.Tasks;
using Intel.Cst.Client;
using IpfCoreLib = Intel.Ipf.CoreLib;

namespace Intel.Cst.Core.Feature.Components
{
    #region INTERFACES

    internal interface IFeatureNotificationTrackerFactory
    {
        IFeatureNotificationTracker CreateFeatureNotificationTracker(
            System.Type type,
            EventType eventType,
            FeatureType featureType);
    }

    internal interface IFeatureNotificationTracker
    {
        Task SendFeatureActive(bool force = false);
        Task SendFeatureInactive(bool force = false);
    }

    #endregion
}
