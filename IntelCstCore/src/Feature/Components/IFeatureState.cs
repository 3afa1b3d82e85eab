using Intel.Cst.Client;
using System.Reflection;

namespace Intel.Cst.Core.Feature.Components
{
    #region INTERFACES

    /// <summary>
    /// IFeatureState, and FeatureCapabilityType are classes used for feature
    /// configuration and notification coordination.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public interface IFeatureState
    {
        FeatureType SourceFeatureType { get; }
        /// <summary>
        /// Callers that keep or share a state should take a copy rather than hold a reference that
        /// may change.
        /// </summary>
        IFeatureState GetCopy();
    }
    #endregion

    #region TYPES
    /// <summary>
    /// Values are used by name, so renaming a member changes what callers see.
    /// </summary>
    public enum FeatureCapabilityType
    {
        Primary,
        Extended
    }

    #endregion

}
