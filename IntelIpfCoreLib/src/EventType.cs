namespace Intel.Ipf.CoreLib
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// The type of events that the IPF SDK supports, all events are available to clients.
    /// Private IPF events are not made available to SDK clients, thus the EventType enum will contain a subset of IPF events.
    /// </summary>
    public enum EventType
    {
        /// <summary>
        /// No event type specified
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        NONE = 0,

        /// <summary>
        /// Notify the system that the active relationship table has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_ACTIVE_RELATIONSHIP_TABLE_CHANGED = 2,

        /// <summary>
        /// TRT data has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_THERMAL_RELATIONSHIP_TABLE_CHANGED = 3,

        /// <summary>
        /// Notifies application when there's a foreground change
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        FOREGROUND_APP_CHANGED = 4,

        /// <summary>
        /// Notifies entity when is being put in suspend mode
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        PARTICIPANT_SUSPEND = 5,

        /// <summary>
        /// Notifies entity when is being put back in active mode
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        PARTICIPANT_RESUME = 6,

        /// <summary>
        /// Notifies the thermal daemon that the core capability has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        CORE_CAPABILITY_CHANGED = 8,

        /// <summary>
        /// Notifies the system that the display capabilities have changed.
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_DISPLAY_CAPABILITY_CHANGED = 9,

        /// <summary>
        /// Notifies the system the display status has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_DISPLAY_STATUS_CHANGED = 10,

        /// <summary>
        /// Notify entity that perf capability info has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        PERF_CAPABILITY_CHANGED = 11,

        /// <summary>
        /// Notify entity that perf control info has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        PERF_CONTROL_CHANGED = 12,

        /// <summary>
        /// Notify entity that power capability info has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        POWER_CAPABILITY_CHANGED = 13,

        /// <summary>
        /// Notifies the system the DTT priority list has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_PRIORITY_CHANGED = 15,

        /// <summary>
        /// Notifies the a entity with temperature boundary crossed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        TEMP_THRESHOLD_CROSSED = 16,

        /// <summary>
        /// Notifies the a entity that a hw spec has been updated
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        PARTICIPANT_SPEC_INFO_CHANGED = 17,

        /// <summary>
        /// Registers a new entitys with Sensor Fusion Manager
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        PARTICIPANT_CREATE = 18,

        /// <summary>
        /// Request thermal core to un-register an entitys from the system
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        PARTICIPANT_UNREGISTER = 19,

        /// <summary>
        /// Notify entity that platform is shutting down
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        PARTICIPANT_SHUTDOWN = 20,

        /// <summary>
        /// ACPI event notification from platform
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        ACPI = 21,

        /// <summary>
        /// Notifies the system that the passive table has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_PASSIVE_TABLE_CHANGED = 24,

        /// <summary>
        /// Notifies when the display changes orientation
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DISPLAY_ORIENTATION_CHANGED = 26,

        /// <summary>
        /// Notifies when the device changes orientation
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DEVICE_ORIENTATION_CHANGED = 27,

        /// <summary>
        /// Notifies when the devices experiences a motion change (stable or in-motion)
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        MOTION_CHANGED = 28,

        /// <summary>
        /// Notifies the system the cooling policy has changed to system wide cooling mode
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_SYSTEM_COOLING_POLICY_CHANGED = 29,

        /// <summary>
        /// Signals that an entity should change its rf profile
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        RF_PROFILE_CHANGED = 32,

        /// <summary>
        /// Signals that the platform state of RF environment has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        RF_CONNECTION_STATUS_CHANGED = 33,

        /// <summary>
        /// Notifies entitys when the log verbosity has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        LOG_VERBOSITY_CHANGED = 34,

        /// <summary>
        /// Notifies the system the poewr source has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        POWER_SOURCE_CHANGED = 37,

        /// <summary>
        /// Driver temperature threshold interrupt notification
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DRIVER_TEMP_THRESHOLD_INTERRUPT = 39,

        /// <summary>
        /// Driver suspend notification
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DRIVER_SUSPEND = 40,

        /// <summary>
        /// Driver resume notification
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DRIVER_RESUME = 41,

        /// <summary>
        /// Notifies the system the adaptive performance conditions table has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_ADAPTIVE_PERFORMANCE_CONDITIONS_TABLE_CHANGED = 42,

        /// <summary>
        /// Notifies the system the adaptive performance actions table has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_ADAPTIVE_PERFORMANCE_ACTIONS_TABLE_CHANGED = 43,

        /// <summary>
        /// Notifies the workloads when the powersource has changed, notified through OS (both DC/AC)
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        OS_POWER_SOURCE_CHANGED = 44,

        /// <summary>
        /// Notifies the workloads when the lid state has changed, notified through OS (both lid open/close)
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        OS_LID_STATE_CHANGED = 45,

        /// <summary>
        /// Notifies the workloads when the platform battery percent has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        OS_BATTERY_PERCENT_CHANGED = 46,

        /// <summary>
        /// Notifies the workloads when platform type has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        OS_PLATFORM_TYPE_CHANGED = 47,

        /// <summary>
        /// Notifies the workloads when device docking mode (torn/docked) has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        OS_DOCK_MODE_CHANGED = 48,

        /// <summary>
        /// Notifies the workloads when the OEM vars has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        OEM_VARS_CHANGED = 49,

        /// <summary>
        /// Notifies the system the DTT THERMISTOR TABLE has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_VIRTUAL_SENSOR_CALIB_TABLE_CHANGED = 50,

        /// <summary>
        /// Notifies the system the DTT VIRTUAL SENSORS TABLE has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_VIRTUAL_SENSOR_POLLING_TABLE_CHANGED = 51,

        /// <summary>
        /// Notifies the system the DTT VIRTUAL SENSORS RECALC TABLE has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_VIRTUAL_SENSOR_RECALC_CHANGED = 52,

        /// <summary>
        /// Notifies any battery unit change status message.
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        BATTERY_STATUS_CHANGED = 54,

        /// <summary>
        /// Notifies any battery unit change information
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        BATTERY_INFORMATION_CHANGED = 55,

        /// <summary>
        /// Notifies any current platform battery steady status.
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        PLATFORM_BATTERY_STEADY_STATE_CHANGED = 56,

        /// <summary>
        /// Notifies the workloads when the battery Id source has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        PLATFORM_POWER_SOURCE_CHANGED = 57,

        /// <summary>
        /// Notifies the workloads when the adapter type has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        CHARGER_TYPE_CHANGED = 59,

        /// <summary>
        /// Notifies the workloads when remaining platform power has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        PLATFORM_REST_OF_POWER_CHANGED = 60,

        /// <summary>
        /// Notifies the system the Power Boss conditions table has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_POWER_BOSS_CONDITIONS_TABLE_CHANGED = 63,

        /// <summary>
        /// Notifies the system the Power Boss actions table has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_POWER_BOSS_ACTIONS_TABLE_CHANGED = 64,

        /// <summary>
        /// Notifies the system the policy has been loaded or unloaded
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_POLICY_LOADED_UNLOADED = 65,

        /// <summary>
        /// Notifies the system the policy detected an activity
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_POLICY_ACTIVITY_LOGGING_ENABLED = 66,

        /// <summary>
        /// Notifies the system the policy detected that activity had stopped
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_POLICY_ACTIVITY_LOGGING_DISABLED = 67,
        /// <summary>
        /// Notifies the system participant is now available for logging
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_PARTICIPANT_ACTIVITY_LOGGING_ENABLED = 68,

        /// <summary>
        /// Notifies the system participant is no longer available for logging
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_PARTICIPANT_ACTIVITY_LOGGING_DISABLED = 69,

        /// <summary>
        /// Notifies the system participant has reported there is work the policy needs to perform
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_PARTICIPANT_CONTROL_ACTION = 70,

        /// <summary>
        /// Notifies the workloads when max battery power has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        MAX_BATTERY_POWER_CHANGED = 71,

        /// <summary>
        /// Notifies entity when OS power scheme personality is changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]     
        OS_POWERSCHEME_PERSONALITY_CHANGED = 72,

        /// <summary>
        /// Notifies the workloads about the current value of OS mobile related parameters
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        OS_MOBILE_NOTIFICATION = 73,

        /// <summary>
        /// Notifies the system that the emergency call mode table has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        EMERGENCY_CALL_MODE_TABLE_CHANGED = 74,

        /// <summary>
        /// Notify the system an App lib was loaded
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        APP_LOADED = 75,

        /// <summary>
        /// Notify the system an App lib was unloaded
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        APP_UNLOADED = 76,

        /// <summary>
        /// Notifies the system the adaptive performance participant condition table has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_ADAPTIVE_PERFORMANCE_PARTICIPANT_CONDITION_TABLE_CHANGED = 77,

        /// <summary>
        /// Notify the system an Action lib was loaded
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        ACTION_LOADED = 78,

        /// <summary>
        /// Notify the system an Action lib was unloaded
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        ACTION_UNLOADED = 79,

        /// <summary>
        /// Notifies the system that the PID algorithm table has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_PID_ALGORITHM_TABLE_CHANGED = 80,

        /// <summary>
        /// Notifies the system that the Power Boss math table has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_POWER_BOSS_MATH_TABLE_CHANGED = 81,

        /// <summary>
        /// Notifies DPTF that the plugin is about to be unloaded.
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        APP_UNLOADING = 82,

        /// <summary>
        /// Notifies the system that the active control point relationship table has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_ACTIVE_CONTROL_POINT_RELATIONSHIP_TABLE_CHANGED = 83,

        /// <summary>
        /// Notifies the system that the participant unregistered complete
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        PARTICIPANT_UNREGISTER_COMPLETE = 84,

        /// <summary>
        /// Notifies the telemetry reporter that the supported policies table has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_SUPPORTED_POLICIES_CHANGED = 85,

        /// <summary>
        /// Notifies the system that the logging facility has be unloaded
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        LF_UNLOADED = 86,

        /// <summary>
        /// Notifies about a change in the energy counter crossing the low, med and high thresholds
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        ENERGY_THRESHOLD_CROSSED = 91,

        /// <summary>
        /// Notifies that the power sharing algorithm config table is updated
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_POWER_SHARING_ALGORITHM_TABLE_CHANGED = 92,

        /// <summary>
        /// notifies the participants with the workload hint config tdp values
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_WORKLOAD_HINT_CONFIGURATION_CHANGED = 93,

        /// <summary>
        /// notifies if the primary participant moves in/out of the thermal zone 
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        PRIMARY_PARTICIPANT_ARRIVED = 94,

        /// <summary>
        /// notifies a change in fan capabilities (table and controls)
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        FAN_CAPABILITIES_CHANGED = 95,

        /// <summary>
        /// Notifies that the DTT core needs to verify if the listed participants are connected to the IPF SDK
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_ALIVE_REQUEST = 96,

        /// <summary>
        /// Notifies applications about the status of the Mixed Reality Mode on a OS
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        OS_MIXED_REALITY_MODE_CHANGED = 97,

        /// <summary>
        /// Notifies the workload when the battery count has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        BATTERY_COUNT_NOTIFICATION = 98,

        /// <summary>
        /// Notifies the entity when the screen state has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        OS_SCREEN_STATE_CHANGED = 99,

        /// <summary>
        /// Notifies the entity when the user presence has changed (pausing a video/song playback, etc.)
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        OS_USER_PRESENCE_CHANGED = 100,

        /// <summary>
        /// Notifies the change in battery HF Impedance.
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        BATTERY_HIGH_FREQUENCY_IMPEDANCE_CHANGED = 101,

        /// <summary>
        /// Notifies the change in battery No Load Voltage.
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        BATTERY_NO_LOAD_VOLTAGE_CHANGED = 102,

        /// <summary>
        /// Notifies the change in battery State of Charge.
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        BATTERY_STATE_OF_CHARGE_CHANGED = 103,

        /// <summary>
        /// Notifies the change in battery temperature.
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        BATTERY_TEMPERATURE_CHANGED = 104,

        /// <summary>
        /// Notifies the system that the DTT Voltage Threshold Crossed algorithm conditions has changed.
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_VOLTAGE_THRESHOLD_MATH_TABLE_CHANGED = 105,

        /// <summary>
        /// Notifies the workload when the os defined power slider value has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        OS_POWER_SLIDER_VALUE_CHANGED = 106,

        /// <summary>
        /// Notifies the workload when the work load classification has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        WORKLOAD_CLASSIFICATION_CHANGED = 107,

        /// <summary>
        /// Notifies that the power sharing algorithm 2 config table is updated
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_POWER_SHARING_ALGORITHM_TABLE_2_CHANGED = 108,

        /// <summary>
        /// Notifies the entity when the OS game mode has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        OS_GAME_MODE_CHANGED = 109,

        /// <summary>
        /// Notifies the entity when the Session state has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        SESSION_STATE_CHANGED = 110,

        /// <summary>
        /// Notifies the entity when a physical human is present or absent as reported by the sensor
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        SENSOR_USER_PRESENCE_CHANGED = 111,

        /// <summary>
        /// Notifies the entity if human is present or absent.
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        PLATFORM_USER_PRESENCE_CHANGED = 122,

        /// <summary>
        /// Notifies the entity when a monitor is connected/disconnected
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        EXTERNAL_MONITOR_CONNECTION_STATE_CHANGED = 139,

        /// <summary>
        /// Notifies the entity when a new biometric sensor was added or removed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        BIOMETRIC_PRESENCE_SENSOR_INSTANCE_CHANGED = 142,

        /// <summary>
        /// Notifies the driver that the participant create has started
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        PARTICIPANT_CREATE_COMPLETE = 150,

        /// <summary>
        /// Notifies the entity when the DTT core decides to auto adjust EPP per sensitivity hint.
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_EPP_SENSITIVITY_HINT_CHANGED = 155,

        /// <summary>
        /// Notifies the entity when the OS user interaction state has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        OS_USER_INTERACTION_CHANGED = 156,

        /// <summary>
        /// Notifies systems or clients when a window activity is moved to or from the operating system
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        FOREGROUND_BACKGROUND_RATIO_CHANGED = 158,

        /// <summary>
        /// Notifies systems or client that a driver’s sensor mode has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        SENSOR_MODE_CHANGED = 159,

        /// <summary>
        /// Notifies systems or client of the correlation of presence with biometric
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        USER_PRESENCE_CORRELATION_STATUS_CHANGED = 160,

        /// <summary>
        /// Notifies entities and clients of display off state
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DISPLAY_OFF = 161,

        /// <summary>
        /// Notifies the entities or clients of display on state
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DISPLAY_ON = 162,

        /// <summary>
        /// Notifies the entity when the xml CPU throttle settings changes
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        DTT_INTELLIGENT_THERMAL_MANAGEMENT_TABLE_CHANGED = 163,

        /// <summary>
        /// Notifies when DTT daemon want to turn on the wake on biometric sensors
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        BIOMETRIC_PRESENCE_SENSOR_WAKE = 164,

        /// <summary>
        /// Onlooker sensor status changed notification
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        ONLOOKER_SENSOR_STATUS_CHANGED = 165,

        /// <summary>
        /// Onlooker sensor human count changed notification
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        ONLOOKER_SENSOR_HUMAN_COUNT_CHANGED = 166,

        /// <summary>
        /// Notifies the entity when an biometric identity moved away from the device
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        BIOMETRIC_PRESENCE_SENSOR_DISTANCE_CHANGED = 167,

        /// <summary>
        /// Notifies the entity when the biometric sensor status has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        BIOMETRIC_PRESENCE_SENSOR_STATUS_CHANGED = 168,

        /// <summary>
        /// Creates App broadcast events
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        APP_BROADCAST = 169,

        /// <summary>
        /// Windows entered low power mode.
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        WINDOWS_LOW_POWER_MODE_ENTRY = 170,

        /// <summary>
        /// Windows exited low power mode.
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        WINDOWS_LOW_POWER_MODE_EXIT = 171,

        /// <summary>
        /// Participant NONESsSI broadcast 
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        APP_BROADCAST_UNPRIVILEGED = 172,

        /// <summary>
        /// Task Power Group state changed notification
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        TPG_POWER_STATE_CHANGED = 173,

        /// <summary>
        /// Notifies workload when the  Teams collaboration type  has changed between No collaboration, Single person doing a presentation and multiple person (participating in a collaboration discussion)
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        COLLABORATION_CHANGED = 174,

        /// <summary>
        /// Notifies when the  Windows Hello number of faces enrolled has changed
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        NUM_FACES_ENROLLED_CHANGED = 175,

        /// <summary>
        /// Notifies when Face Id capability changes between supported and unsupported
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        FACE_ID_CAPABILITY_SUPPORT_CHANGED = 176,

        /// <summary>
        /// Notifies the registration for events from a client that the client has disconnected
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        SESSION_DISCONNECTED = 10000,

        /// <summary>
        /// Alias of <see cref="OS_BATTERY_PERCENT_CHANGED"/> under the name the core uses
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        PlatformBatteryRemainingCapacityChanges = OS_BATTERY_PERCENT_CHANGED,

        /// <summary>
        /// Alias of <see cref="BIOMETRIC_PRESENCE_SENSOR_STATUS_CHANGED"/> under the name the core uses
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        BIOMETRIC_PRESENCE_SENSOR_STATUS_CHANGE = BIOMETRIC_PRESENCE_SENSOR_STATUS_CHANGED,

        /// <summary>
        /// Alias of <see cref="BIOMETRIC_PRESENCE_SENSOR_INSTANCE_CHANGED"/> under the name the core uses
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        BIOMETRIC_PRESENCE_SENSOR_CHANGE = BIOMETRIC_PRESENCE_SENSOR_INSTANCE_CHANGED,

        /// <summary>
        /// Alias of <see cref="OS_USER_INTERACTION_CHANGED"/> under the name the core uses
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        ContextHIDPresence = OS_USER_INTERACTION_CHANGED,

        /// <summary>
        /// Alias of <see cref="ONLOOKER_SENSOR_HUMAN_COUNT_CHANGED"/> under the name the core uses
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        ContextBiometric = ONLOOKER_SENSOR_HUMAN_COUNT_CHANGED,

        /// <summary>
        /// Alias of <see cref="OS_POWER_SOURCE_CHANGED"/> under the name the core uses
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        PlatformPowerSource = OS_POWER_SOURCE_CHANGED,

        /// <summary>
        /// Alias of <see cref="BIOMETRIC_PRESENCE_SENSOR_DISTANCE_CHANGED"/> under the name the core uses
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        SensorProximity = BIOMETRIC_PRESENCE_SENSOR_DISTANCE_CHANGED,

        /// <summary>
        /// Alias of <see cref="EXTERNAL_MONITOR_CONNECTION_STATE_CHANGED"/> under the name the core uses
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        MonitorState = EXTERNAL_MONITOR_CONNECTION_STATE_CHANGED,

        /// <summary>
        /// Alias of <see cref="OS_SCREEN_STATE_CHANGED"/> under the name the core uses
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        ScreenState = OS_SCREEN_STATE_CHANGED,

        /// <summary>
        /// Alias of <see cref="SENSOR_USER_PRESENCE_CHANGED"/> under the name the core uses
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        FaceUI = SENSOR_USER_PRESENCE_CHANGED,

        /// <summary>
        /// Alias of <see cref="SESSION_STATE_CHANGED"/> under the name the core uses
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        SessionStateChanged = SESSION_STATE_CHANGED,

        /// <summary>
        /// Alias of <see cref="BIOMETRIC_PRESENCE_SENSOR_WAKE"/> under the name the core uses
        /// </summary>
        [IpfTypeAttribute(IpfDataType.UINT32)]
        WakeOnApproach = BIOMETRIC_PRESENCE_SENSOR_WAKE
    }


    /// <summary>
    /// EventType extensions that allow to process the corresponding IpfDataType
    /// </summary>
    public static class EventTypeExtensions
    {
        /// <summary>
        /// valid only for enums EventType
        /// </summary>
        public static IpfDataType? GetIpfType(this Intel.Ipf.CoreLib.EventType value)
        {
            // The field lookup goes through the enum's own Type because the IpfType is attached as
            // an attribute on each named member, not on the value.
            Type type = value.GetType();

            // Get the name of the enum value.
            string name = Enum.GetName(type, value);
            if (name == null)
            {
                return default;
            }

            // Get the IpfTypeAttribute value.
            object[] attributes = type.GetField(name)
                                      .GetCustomAttributes(typeof(IpfTypeAttribute), false);
            // At most one IpfTypeAttribute is expected per member, so the first one found is
            // returned right away.
            foreach (IpfTypeAttribute enumType in attributes /* There can be only one */)
            {
                return enumType.IpfType;
            }

            // Gives null for a named member that has no IpfTypeAttribute. A value that is not a
            // named member also gives null, returned above after the name lookup.
            return default;
        }
    }
}
