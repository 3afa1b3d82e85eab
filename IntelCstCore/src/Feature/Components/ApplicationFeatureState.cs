using System;
using System.Threading.Tasks;
using Intel.Cst.Core.Util;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Feature.Components
{
    using Intel.Cst.Client;

    /// <summary>
    /// The state of the application feature.
    /// </summary>
    internal class ApplicationFeatureState : BaseFeatureState
    {
        /// <summary>
        /// Gets the source feature that this state belongs to.
        /// </summary>
        public override FeatureType SourceFeatureType => FeatureType.Application;

        /// <summary>
        /// Indicates whether the Num Frames is positive or negative for correlation
        /// </summary>
        [ExtendedStatusMember]
        public bool CorrelationStatus
        {
            get { lock (stateLock) { return correlationIsPositive; } }
            // As with every setter in this class, a notification goes out only when the value
            // differs from the stored one.
            set { lock (stateLock) { if (correlationIsPositive != value) { correlationIsPositive = value; NotifyOnChange(nameof(CorrelationStatus)); } } }
        }

        /// <summary>
        ///  Current active biometric presence sensor
        /// </summary>
        [ExtendedStatusMember]
        public BiometricPresenceSensor ActiveBiometricPresenceSensor
        {
            get { lock (stateLock) { return activeBiometricPresenceSensor; } }
            set { lock (stateLock) { if (activeBiometricPresenceSensor != value) { activeBiometricPresenceSensor = value; NotifyOnChange(nameof(ActiveBiometricPresenceSensor)); } } }
        }

        /// <summary>
        ///  Current active biometric presence sensor status
        /// </summary>
        [ExtendedStatusMember]
        public BiometricPresenceSensorStatus ActiveBiometricPresenceSensorStatus
        {
            get { lock (stateLock) { return activeBiometricPresenceSensorStatus; } }
            set { lock (stateLock) { if (activeBiometricPresenceSensorStatus != value) { activeBiometricPresenceSensorStatus = value; NotifyOnChange(nameof(ActiveBiometricPresenceSensorStatus)); } } }
        }
        /// <summary>
        /// True if system supports Face ID, False otherwise.
        /// </summary>
        [ExtendedStatusMember]
        public bool FaceIdCapable
        {
            get { lock (stateLock) { return faceIdCapable; } }
            // The notification passes the field name, not the property name, so observers get the
            // string "faceIdCapable".
            set { lock (stateLock) { if (faceIdCapable != value) { faceIdCapable = value; NotifyOnChange(nameof(faceIdCapable)); } } }
        }
        /// <summary>
        /// True if Face ID is enrolled/active, False otherwise.
        /// </summary>
        [ExtendedStatusMember]
        public bool FaceIdEnrolled
        {
            get { lock (stateLock) { return faceIdEnrolled; } }
            // The notification passes the field name, not the property name, so observers get the
            // string "faceIdEnrolled".
            set { lock (stateLock) { if (faceIdEnrolled != value) { faceIdEnrolled = value; NotifyOnChange(nameof(faceIdEnrolled)); } } }
        }
        /// <summary>
        /// True if the helper service is active, False otherwise.
        /// </summary>
        [ExtendedStatusMember]
        public bool HelperServiceActive
        {
            get { lock (stateLock) { return helperServiceActive; } }
            set { lock (stateLock) { if (helperServiceActive != value) { helperServiceActive = value; NotifyOnChange(nameof(HelperServiceActive)); } } }
        }
        /// <summary>
        /// true if system supports Vision-Based Capabilities, false otherwise.
        /// </summary>
        [ExtendedStatusMember]
        public bool VisionCapable
        {
            get { lock (stateLock) { return visionCapable; } }
            set { lock (stateLock) { if (visionCapable != value) { visionCapable = value; NotifyOnChange(nameof(VisionCapable)); } } }
        }

        /// <summary>
        /// true if system supports Attention Capabilities, false otherwise.
        /// </summary>
        [ExtendedStatusMember]
        public bool AttentionCapable
        {
            get { lock (stateLock) { return attentionCapable; } }
            set { lock (stateLock) { if (attentionCapable != value) { attentionCapable = value; NotifyOnChange(nameof(AttentionCapable)); } } }
        }
        [ExtendedStatusMember]
        public bool IpfConnectionActive
        {
            get { lock (stateLock) { return ipfConnectionStatus; } }
            // The property name differs from the field it wraps, ipfConnectionStatus.
            set { lock (stateLock) { if (ipfConnectionStatus != value) { ipfConnectionStatus = value; NotifyOnChange(nameof(IpfConnectionActive)); } } }
        }

        /// <summary>
        /// True if conflict with OS Human Presence feature is detected, false otherwise.
        /// </summary>
        [ExtendedStatusMember]
        public bool OsHumanPresenceFeatureConflictDetected
        {
            get { lock (stateLock) { return osHumanPresenceFeatureConflictDetected; } }
            set { lock (stateLock) { if (osHumanPresenceFeatureConflictDetected != value) { osHumanPresenceFeatureConflictDetected = value; NotifyOnChange(nameof(OsHumanPresenceFeatureConflictDetected)); } } }
        }

        /// <summary>
        /// Gets or sets the active sensor source
        /// </summary>
        [ExtendedStatusMember]
        public SensorSource ActiveSensorSource
        {
            get { lock (stateLock) { return activeSensorSource; } }
            set { lock (stateLock) { if (activeSensorSource != value) { activeSensorSource = value; NotifyOnChange(nameof(ActiveSensorSource)); } } }
        }

        /// <summary>
        /// Gets or sets a value indicating whether CST is enabled.
        /// </summary>
        public bool CstEnabled
        {
            get { lock (stateLock) { return this.cstEnabled; } }
            // CstEnabled carries no status-member attribute. The change is still announced, and it
            // shows up through FeatureCapable, which reads the same field.
            set { lock (stateLock) { if (cstEnabled != value) { cstEnabled = value; NotifyOnChange(nameof(CstEnabled)); } } }
        }
        /// <summary>
        /// Indicates whether the feature is capable.
        /// </summary>
        [PrimaryStatusMember]
        public bool FeatureCapable
        {
            // Capability here follows the CST enabled flag alone. The other status members are
            // reported as extended status and never affect it.
            get { lock (stateLock) { return cstEnabled; } }
        }

        /// <summary>
        /// A single lock guards every field, so GetCopy and FeatureCapable see consistent values.
        /// </summary>
        private readonly object stateLock = new object();

        /// <summary>
        /// Keeps track of if cst is enabled
        /// </summary>
        private bool cstEnabled;

        /// <summary>
        /// Keeps track of if the helper service is active
        /// </summary>
        private bool helperServiceActive;

        /// <summary>
        /// Keeps track of if the system is attention capable
        /// </summary>
        private bool attentionCapable;

        /// <summary>
        /// Keeps track of if the Ipf connection is active
        /// </summary>
        private bool ipfConnectionStatus;

        /// <summary>
        /// Keeps track of if Face ID is supported
        /// </summary>
        private bool faceIdCapable;

        /// <summary>
        /// Keeps track of if Face ID is enrolled
        /// </summary>
        private bool faceIdEnrolled;

        /// <summary>
        /// Keeps track of if a conflict with the OS Human Presence feature is detected
        /// </summary>
        private bool osHumanPresenceFeatureConflictDetected;

        /// <summary>
        /// The active sensor source
        /// </summary>
        private SensorSource activeSensorSource;

        /// <summary>
        /// ApplicationFeatureState's instance constructor
        /// </summary>
        /// <param name="loggerFactory">Logger Factory</param>
        /// <param name="notifyObservers">NotifyObserver Function</param>
        public ApplicationFeatureState(ILoggerFactory loggerFactory, Func<Task> notifyObservers) : base(loggerFactory?.CreateLogger<ApplicationFeatureState>(), notifyObservers)
        {
        }
        /// <summary>
        /// Private constructor for the GetCopy() function.
        /// </summary>
        /// <param name="activeBiometricPresenceSensor">Active Biometric Presence Sensor</param>
        /// <param name="activeBiometricPresenceSensorStatus">Biometric Presence Sensor Status</param>
        /// <param name="cstEnabled">Specifies if CST is enabled</param>
        /// <param name="correlationIsPositive">Specifies the number of frames correlated with CST</param>
        /// <param name="helperServiceActive">Specifies if the helper service is active.</param>
        /// <param name="visionCapable">Specifies if Vision is enabled.</param>
        /// <param name="attentionCapable">Specifies if Attention is enabled.</param>
        /// <param name="ipfConnectionStatus">Specifies if Ipf connection is active.</param>
        /// <param name="faceIdCapable">Identifies if Face ID S3 is enabled.</param>
        /// <param name="faceIdEnrolled">Identifies if the user is Face ID S3 enrolled</param>
        /// <param name="osHumanPresenceFeatureConflictDetected">Identifies if conflict with OS Human Presence feature is detected</param>
        /// <param name="activeSensorSource">The active sensor source.</param>
        private ApplicationFeatureState(BiometricPresenceSensor activeBiometricPresenceSensor, BiometricPresenceSensorStatus activeBiometricPresenceSensorStatus, bool cstEnabled, bool correlationIsPositive, bool helperServiceActive, bool visionCapable, bool attentionCapable, bool ipfConnectionStatus, bool faceIdCapable, bool faceIdEnrolled, bool osHumanPresenceFeatureConflictDetected, SensorSource activeSensorSource)
            : base(null, null)
        {
            this.activeBiometricPresenceSensor = activeBiometricPresenceSensor;
            this.activeBiometricPresenceSensorStatus = activeBiometricPresenceSensorStatus;
            this.cstEnabled = cstEnabled;
            this.correlationIsPositive = correlationIsPositive;
            this.helperServiceActive = helperServiceActive;
            this.visionCapable = visionCapable;
            this.attentionCapable = attentionCapable;
            this.ipfConnectionStatus = ipfConnectionStatus;
            this.faceIdCapable = faceIdCapable;
            this.faceIdEnrolled = faceIdEnrolled;
            this.osHumanPresenceFeatureConflictDetected = osHumanPresenceFeatureConflictDetected;
            // This line assigns through the property, unlike the field assignments above it, so it
            // goes through the lock, the compare and NotifyOnChange. That is done with the null
            // notifier passed to the base in this constructor.
            this.ActiveSensorSource = activeSensorSource;
        }
        /// <summary>
        /// The Active Biometric Presence Sensor
        /// </summary>
        private BiometricPresenceSensor activeBiometricPresenceSensor = BiometricPresenceSensor.Invalid;

        /// <summary>
        /// The Biometric Presence Sensor Status
        /// </summary>
        private BiometricPresenceSensorStatus activeBiometricPresenceSensorStatus = BiometricPresenceSensorStatus.SENSOR_STATE_NOT_AVAILABLE;

        /// <summary>
        /// Tracks whether or not there is positive or negative correlation
        /// </summary>
        private bool correlationIsPositive = true; // Forces an initial "correlation" report

        /// <summary>
        /// Keeps track of if the system is vision capable
        /// </summary>
        private bool visionCapable = true;

        /// <summary>
        /// Gets a copy of the application state.
        /// </summary>
        /// <returns>A copy of the feature state.</returns>
        public override IFeatureState GetCopy()
        {
            lock (stateLock)
            {
                // All twelve values are read under one lock, so the snapshot matches a single
                // moment of the state. A new field must be added both here and to the private
                // constructor, or it will keep its default in copies.
                return new ApplicationFeatureState(activeBiometricPresenceSensor, activeBiometricPresenceSensorStatus, cstEnabled, correlationIsPositive, helperServiceActive, visionCapable, attentionCapable, ipfConnectionStatus, faceIdCapable, faceIdEnrolled, osHumanPresenceFeatureConflictDetected, activeSensorSource);
            }
        }
    }
}
