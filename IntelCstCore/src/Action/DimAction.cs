using System;

namespace Intel.Cst.Core.Action;

/// <summary>
/// Represents an <see cref="AbstractAction"/> to dim the display.
/// <para />
/// All float-typed values should be between [0, 1] and refer to a percentage of the current brightness level.
/// <para />
/// A <see cref="DimAction"/> will have no effect if the current brightness is not above <see cref="TargetBrightness"/>.
/// </summary>
internal class DimAction : BaseCancellableAction
{
    /// <summary>
    /// A fraction of the restore-point brightness, not an absolute level. The constructor rejects
    /// NaN and infinities but not values outside [0, 1].
    /// </summary>
    public float TargetBrightness { get; private set; } = 1.0f;
    public long TargetDuration { get; private set; } = 1000L;

    public DimAction(Type sourceFeatureType, float targetBrightness, long targetDuration, IClock clock = null) : base(sourceFeatureType, clock)
    {
        TargetBrightness = targetBrightness;
        TargetDuration = targetDuration;
        if (!float.IsFinite(TargetBrightness))
        {
            throw new ArgumentException("Target brightness must be finite!");
        }
    }

    private static float Clamp(float n)
    {
        return Math.Max(Math.Min(n, 1.0f), 0.0f);
    }

    /// <summary>
    /// Linear ramp from startingBrightness toward TargetBrightness times restorePointBrightness
    /// over TargetDuration. For example, start 0.8, target 0.5 of restore 1.0, duration 1000,
    /// elapsed 500 gives 0.65.
    /// </summary>
    internal float GetBrightness(float startingBrightness, float restorePointBrightness, long elapsedTime)
    {
        float scaledTargetBrightness = TargetBrightness * restorePointBrightness;
        // Never brightens: if already at or below the target, the current level is kept.
        if (startingBrightness <= scaledTargetBrightness)
        {
            return startingBrightness;
        }

        // A zero duration jumps straight to the target and avoids dividing by zero.
        if (TargetDuration == 0)
        {
            return scaledTargetBrightness;
        }

        // Display Dim Linear Slope Calculation
        float slope = (scaledTargetBrightness - startingBrightness) / TargetDuration;
        var adjustedBrightness = Clamp(startingBrightness + (slope * elapsedTime));
        // Stops at the target once elapsed time passes the duration instead of overshooting.
        if (adjustedBrightness < scaledTargetBrightness)
        {
            return scaledTargetBrightness;
        }
        return adjustedBrightness;
    }
}
