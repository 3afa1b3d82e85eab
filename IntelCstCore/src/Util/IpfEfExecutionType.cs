/*
 * Names the three ways an EF call runs: command, node read, or value read.
 */
namespace Intel.Cst.Core.Util
{
    public enum IpfEfExecutionType
    {
        ExecuteCommand,
        GetNode,
        GetValue
    }
}
