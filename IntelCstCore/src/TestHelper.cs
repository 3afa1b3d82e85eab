namespace Intel.Cst.Core
{
    /// <summary>
    /// DEBUG is const false, so code guarded by it is never compiled in.
    /// </summary>
    internal static class TestHelper
    {
        //change to true to enable testing/debug features
        public const bool DEBUG = false;
    }
}
