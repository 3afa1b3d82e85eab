/*
 * Declares a monitor whose only member is a parameterless initialization step.
 */
namespace Intel.Cst.Ipc.HelperService
{
    interface IAppMonitor
    {
        public void Init();
    }
}
