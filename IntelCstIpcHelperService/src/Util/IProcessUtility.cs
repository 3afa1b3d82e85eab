/*
 * Abstracts looking up a process's name from its numeric process id.
 */
namespace Intel.Cst.Ipc.HelperService.Util
{
    public interface IProcessUtility
    {
        string GetProcessName(uint processId);
    }
}
