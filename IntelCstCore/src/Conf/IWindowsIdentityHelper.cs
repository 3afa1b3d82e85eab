/*
 * Exposes the local system, process and administrator identities, together with checks for running
 * as local system or local service.
 */
using System.Security.Principal;

namespace Intel.Cst.Core.Conf
{
    public interface IWindowsIdentityHelper
    {
        IdentityReference LocalSystem { get; }
        IdentityReference ProcessIdentity { get; }
        IdentityReference AdministratorIdentity { get; }
        bool IsLocalSystem();
        bool IsLocalService();
    }
}
