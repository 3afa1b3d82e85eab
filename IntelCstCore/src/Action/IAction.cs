/*
 * Defines an action with a creation stamp, the feature type it came from, and cloning.
 */
using System;


namespace Intel.Cst.Core.Action
{

    internal interface IAction
    {
        long CreatedStamp { get; }
        Type SourceFeatureType { get; }
        object Clone();
    }
}
