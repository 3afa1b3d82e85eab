/*
 * Empty command payload; it serializes to an empty JSON object.
 */
using Newtonsoft.Json;

namespace Intel.Cst.Ipc
{
    class StopApplicationMonitorCommand
    {
        public StopApplicationMonitorCommand()
        {
        }
    }
}
