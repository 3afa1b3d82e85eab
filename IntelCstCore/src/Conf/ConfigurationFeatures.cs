using Intel.Cst.Core.Feature;
using System.Reflection;

namespace Intel.Cst.Core.Conf
{
    /// <summary>
    /// Backing type for the server oriented configuration
    /// </summary>
    [Obfuscation(Exclude = true)]
    internal class ConfigurationFeatures
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationFeatures"/> class
        /// </summary>
        public ConfigurationFeatures()
        {
            // Property names are the JSON keys of the settings files, so renaming one changes the
            // stored format. Each section starts with its own defaults; with Newtonsoft.Json the
            // constructor runs first, so JSON missing a section keeps that section's defaults.
            this.lockFeatures = new WalkAwayLockFeature.Options();
            this.wakeFeatures = new WakeOnApproachFeature.Options();
            this.appFeatures = new AppOptions();
            this.noLockOnPresenceFeatures = new NoLockOnPresenceFeature.Options();
            this.adaptiveDimmingFeatures = new AdaptiveDimmingFeature.Options();
            this.onlookerDetectionFeatures = new OnlookerDetectionFeature.Options();
            this.osHumanPresenceExtensionFeatures = new OsHumanPresenceExtensionOptions.Options();
        }

        /// <summary>
        /// Gets or sets feature options for the walk away lock
        /// </summary>
        public WalkAwayLockFeature.Options lockFeatures { get; set; }

        /// <summary>
        /// Gets or sets feature options for the wake on approach
        /// </summary>
        public WakeOnApproachFeature.Options wakeFeatures { get; set; }

        /// <summary>
        /// Gets or sets feature options for global application settings, e.g. enable/disable recognized app types
        /// </summary>
        public AppOptions appFeatures { get; set; }

        /// <summary>
        /// Gets or sets the feature options for the no walk away lock when user is present
        /// </summary>
        public NoLockOnPresenceFeature.Options noLockOnPresenceFeatures { get; set; }

        /// <summary>
        /// Gets or sets ADD options
        /// </summary>
        public AdaptiveDimmingFeature.Options adaptiveDimmingFeatures { get; set; }

        /// <summary>
        /// Gets or sets the onlooker detection feature options
        /// </summary>
        public OnlookerDetectionFeature.Options onlookerDetectionFeatures { get; set; }

        /// <summary>
        /// Gets or sets the "Integrate with Windows Settings" aka OsHumanPresenceExtensionFeature options.
        /// </summary>
        public OsHumanPresenceExtensionOptions.Options osHumanPresenceExtensionFeatures { get; set; }

        /// <summary>
        /// Normalize the values on this object.
        /// </summary>
        public void Normalize()
        {
            // Each section normalizes its own values. Every section must be non-null at this
            // point.
            this.lockFeatures.Normalize();
            this.wakeFeatures.Normalize();
            this.appFeatures.Normalize();
            this.noLockOnPresenceFeatures.Normalize();
            this.adaptiveDimmingFeatures.Normalize();
            this.onlookerDetectionFeatures.Normalize();
            this.osHumanPresenceExtensionFeatures.Normalize();
        }
    }
}
