namespace Intel.Cst.Core.Feature.Components;

/// <summary>
/// An attribute used to indicate that a FeatureState field change merits a Core Feature Status change event, but
/// not of the Primary Status kind. This type of status change typically only results in GetCoreFeatures() being called
/// since the IFeature.Status() result doesn't change.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class ExtendedStatusMember : Attribute
{
}
