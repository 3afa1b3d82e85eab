/*
 * Reports whether a directory has an immediate subdirectory whose path contains a given text. It
 * serves as a simple presence check for installed software and returns false when the directory is
 * missing.
 */
using Intel.Cst.Ipc;
using log4net.Repository.Hierarchy;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Intel.Cst.Ipc.HelperService
{
    public class HelperServiceFileUtility : IHelperServiceFileUtility
    {
        public bool DoesSoftwareExistByAppPath(string softwarePath, string appNameToFind)
        {
            bool isSoftwareInstalled = false;

            if (Directory.Exists(softwarePath))
            {
                string[] directories = Directory.GetDirectories(softwarePath);
                foreach (string directory in directories)
                {
                    // The match is on the full path, not just the folder name. A match inside
                    // softwarePath itself therefore counts for every subdirectory, and an empty
                    // appNameToFind matches any subdirectory.
                    if (directory.Contains(appNameToFind))
                    {
                        isSoftwareInstalled = true;
                        break;
                    }
                }
            }

            return isSoftwareInstalled;
        }
    }
}
