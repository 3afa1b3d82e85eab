using Intel.Cst.Core.Feature;
using System.Reflection;

namespace Intel.Cst.Core.Conf
{
    /// <summary>
    /// Settings of the features that extend the operating system's own human presence sensing.
    /// </summary>
    internal static class OsHumanPresenceExtensionOptions
    {
        /// <summary>
        /// The "osHumanPresenceExtensionFeatures" section of a settings file.
        /// </summary>
        [Obfuscation(Exclude = true)]
        internal class Options
        {
            public TouchPauseScanFeature.Options touchPauseScanFeatures { get; set; } = new();

            public AdaptiveRefreshRateFeature.Options userBasedRefreshRateFeatures { get; set; } = new();

            /// <summary>
            /// Each section normalizes its own values.
            /// </summary>
            public void Normalize()
            {
                this.touchPauseScanFeatures.Normalize();
                this.userBasedRefreshRateFeatures.Normalize();
            }
        }
    }
}
