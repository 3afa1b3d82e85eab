using Intel.Cst.Core.Util;

namespace Intel.Cst.Core.Feature.Components
{
    /// <summary>
    /// This class encapsulates known combinations
    /// and configurations of <see cref="OnlookerDetectionPolicyEngine"/>.
    /// </summary>
    static class OnlookerDetectionPolicies
    {
        /// <returns>
        /// A policy that counts every face present, and reports an onlooker
        /// when more than 1 face is present.
        /// </returns>
        public static OnlookerDetectionPolicyEngine LegacyPolicy()
        {
            // Every face is counted and the count must exceed 1, so two or more faces mean an
            // onlooker.
            return new OnlookerDetectionPolicyEngine()
                .WithThreshold(1)
                .AddFilter(_ => true);
        }

        /// <returns>
        /// A policy that counts faces that are paying attention and, 
        /// when face identity is used, are not registered.
        /// </returns>
        /// <param name="attentionEnabled">
        /// Whether to use attention data in onlooker detection.
        /// </param>
        /// <param name="faceIdEnabled">
        /// Whether to use face identity data in onlooker detection.
        /// </param>
        public static OnlookerDetectionPolicyEngine FaceIdPolicy(
            Func<bool> attentionEnabled,
            Func<bool> faceIdEnabled)
        {
            // With face identity on, the threshold is 0, so even one unregistered face counts as
            // an onlooker. Without it, the threshold is 1 and the user's own face is tolerated.
            OnlookerDetectionPolicyEngine engine = new OnlookerDetectionPolicyEngine()
                .WithThreshold(() =>
                {
                    // The delegates are evaluated on every check, so settings changes take effect
                    // without rebuilding the engine.
                    return faceIdEnabled() ? 0 : 1;
                });

            // When attention is enabled, only faces looking at the screen are counted, at either
            // confidence level.
            engine.AddFilter(faceData => 
            {
                return
                    !attentionEnabled() ||
                    faceData.Attention
                        is AttentionStatus.LowConfidence
                        or AttentionStatus.HighConfidence;
            });

            engine.AddFilter(faceData => 
            {
                return
                    !faceIdEnabled() ||
                    !faceData.Registered;
            });

            return engine;
        }
    }
}
