/*
 * Looks up a running process's name from its id.
 */
using System;
using System.Diagnostics;

namespace Intel.Cst.Ipc.HelperService.Util
{
    internal class ProcessUtility : IProcessUtility
    {
        public string GetProcessName(uint processId)
        {
            // GetProcessById throws ArgumentException when no process has this id, and ids above
            // int.MaxValue make Convert.ToInt32 throw.
            return Process.GetProcessById(Convert.ToInt32(processId)).ProcessName;
        }
    }
}
