using Intel.Cst.Core.Util.Registry;
using Microsoft.Extensions.Logging;
using System;

namespace Intel.Cst.Core.Conf
{
    /// <summary>
    /// Configuration which holds immutable snapshot of Face ID state
    /// </summary>
    public class FaceIdConfiguration
    {
        /// <summary>
        /// Whether Face ID is current enabled
        /// </summary>
        public readonly bool FaceIdEnabled;

        /// <summary>
        /// Initializes a new instance of the <see cref="FaceIdConfiguration"/> class
        /// </summary>
        /// <param name="faceIdEnabled">Whether Face ID is enabled or not</param>
        public FaceIdConfiguration(bool faceIdEnabled)
        {
            this.FaceIdEnabled = faceIdEnabled;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FaceIdConfiguration"/> class.
        /// </summary>
        /// <param name="logger">Logger to be used in this class</param>
        /// <param name="registryAccessor">Accessor for checking registry Face ID status</param>
        public FaceIdConfiguration(
            ILogger<FaceIdConfiguration> logger,
            IRegistryAccessor registryAccessor)
        {
            try
            {
                // The registry value is a disable flag, so it is inverted: true there means Face
                // ID is off.
                this.FaceIdEnabled = !registryAccessor.GetBoolRegistryValue("HKEY_CURRENT_USER\\Software\\Intel\\IntelCstService\\", "FaceIdDisable");
            }
            catch(Exception ex)
            {
                // Any failure to read the value, including a missing key or no access, is treated
                // as Face ID enabled.
                this.FaceIdEnabled = true;
                logger.LogWarning(ex, "{ClassName}.ctor() Unable to contact registry due to exception {Exception}! Assuming Face ID is enabled", nameof(FaceIdConfiguration), ex);
            }
        }
    }
}
