/*
 * Defines constant configuration section names for the active section and the global section.
 */
namespace Intel.Cst.Core.Conf
{
    internal static class Section
    {
        internal const string ACTIVE = "";
        internal const string GLOBAL = "$GLOBAL";
    }
}
