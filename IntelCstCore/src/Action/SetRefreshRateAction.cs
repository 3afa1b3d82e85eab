/*
 * Holds a target display refresh rate, rejecting undeclared RefreshRate values at construction and
 * showing the rate in ToString.
 */
using System;
using System.ComponentModel;
using Intel.Cst.Core.ActionHandler;

namespace Intel.Cst.Core.Action;

/// <summary>
/// Represents an <see cref="AbstractAction"/> to set the current display refresh rate.
/// </summary>
internal class SetRefreshRateAction : AbstractAction
{
    public RefreshRate TargetRate { get; }

    public SetRefreshRateAction(Type sourceFeatureType, RefreshRate targetRate, IClock clock = null) : base(sourceFeatureType, clock)
    {
        // A value cast from an integer that matches no RefreshRate member throws
        // InvalidEnumArgumentException carrying that integer.
        if(!Enum.IsDefined(typeof(RefreshRate), targetRate))
        {
            throw new InvalidEnumArgumentException(nameof(targetRate), (int)targetRate, typeof(RefreshRate));
        }

        TargetRate = targetRate;
    }

    public override string ToString()
    {
        return base.ToString() + $"[{TargetRate}]";
    }
}
