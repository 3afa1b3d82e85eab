namespace Intel.Cst.Core.Util.MathExtensions
{
    /// <summary>
    /// Float comparisons that tolerate rounding within epsilon.
    /// </summary>
    public static class FloatExtensions
    {
        public static bool EqualTo(this float value, float other, float epsilon) => Math.Abs(value - other) <= epsilon;

        public static bool LessThanOrEqualTo(this float value, float other, float epsilon) => value <= other + epsilon;
    }
}
