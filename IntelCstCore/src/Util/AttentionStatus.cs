namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// Invalid comes last here, unlike the OS enums, so the default value is NotAttentive.
    /// </summary>
    public enum AttentionStatus
    {
        NotAttentive,
        Disengaged,
        Attentive,
        Invalid,

        /// <summary>
        /// Face-data names of the same values: a face reported as looking at the screen with low
        /// or high confidence.
        /// </summary>
        LowConfidence = Disengaged,
        HighConfidence = Attentive
    }
}
