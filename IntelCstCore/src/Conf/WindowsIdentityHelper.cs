/*
 * Tells whether the current process runs as LocalSystem or LocalService by comparing the process's
 * account name with the names the well-known SIDs translate to. All identities are resolved once,
 * in static fields, when the type is first used, and every instance shares them.
 */
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Intel.Cst.Core.Conf;

/// <summary>
/// Windows Identity Helper Implementation
/// </summary>
[SupportedOSPlatform("windows")]
internal class WindowsIdentityHelper : IWindowsIdentityHelper
{
    private static readonly IdentityReference localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Translate(typeof(NTAccount));
    private static readonly IdentityReference localService = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null).Translate(typeof(NTAccount));
    /// <summary>
    /// Null when the process token has no user SID. IsLocalSystem and IsLocalService then throw
    /// UnauthorizedAccessException instead of returning false.
    /// </summary>
    private static readonly IdentityReference? processIdentity = WindowsIdentity.GetCurrent().User?.Translate(typeof(NTAccount));

    /// <inheritdoc/>
    public IdentityReference LocalSystem { get { return localSystem; } }
    
    /// <inheritdoc/>
    public IdentityReference ProcessIdentity { get { return processIdentity; } }

    /// <summary>
    /// Kept as a SID, unlike the two identities above, which are translated to account names.
    /// </summary>
    private static readonly SecurityIdentifier adminIdentity = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

    /// <inheritdoc/>
    public IdentityReference AdministratorIdentity { get { return adminIdentity; } }

    /// <inheritdoc/>
    public bool IsLocalSystem()
    {
        if(processIdentity == null)
        {
            throw new UnauthorizedAccessException("Could not determine current process user!");
        }

        return ProcessIdentity == localSystem;
    }

    /// <inheritdoc/>
    public bool IsLocalService()
    {
        if(processIdentity == null)
        {
            throw new UnauthorizedAccessException("Could not determine current process user!");
        }

        return ProcessIdentity == localService;
    }
}
