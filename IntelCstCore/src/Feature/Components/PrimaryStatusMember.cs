namespace Intel.Cst.Core.Feature.Components;

/// <summary>
/// An attribute used to indicate that a FeatureState field change merits a Core Feature Status change event.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class PrimaryStatusMember : Attribute
{
}
