/*
 * Answers whether the system's presence sensor supports vision, presence and attention.
 * SensorHelper derives all three from the reported sensor type, and attention always matches
 * vision.
 */
using System.Threading.Tasks;
using Intel.Cst.Core.Query;
using Intel.Cst.Core.QueryHandler;
using Microsoft.Extensions.Logging;
using IpfCoreLib = Intel.Ipf.CoreLib;

namespace Intel.Cst.Core.Util
{
    #region INTERFACES

    internal interface ISensorHelper
    {
        Task<bool> IsSystemVisionCapable();
        Task<bool> IsSystemPresenceCapable();
        Task<bool> IsSystemAttentionCapable();
    }

    #endregion INTERFACES
}
