/*
 * Declares lookups that report whether software is present by name, with an optional filter that
 * defaults to empty. They also return the software's app path or null.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using System.Net.Http.Headers;
using System.Security.Principal;
using Microsoft.Win32;
using System.Reflection.Metadata;

namespace Intel.Cst.Ipc.HelperService
{
    public interface IHelperServiceApplicationLocator
    {
        bool DoesSoftwareExistByName(string appNameToFind, string appFilter = "");
        string? GetSoftwareAppPath();
    }
}
