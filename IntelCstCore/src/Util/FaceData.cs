namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// One face reported by the onlooker sensor: whether it looks at the screen and whether it is
    /// a registered face.
    /// </summary>
    public readonly record struct FaceData(AttentionStatus Attention, bool Registered);
}
