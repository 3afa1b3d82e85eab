/*
 * Tracks the inputs that decide whether No Lock on Presence is usable and derives FeatureCapable
 * from them. The inputs are battery level, power source, the enable-on-battery and enabled
 * settings, presence capability and combined presence level. Every setter takes stateLock and
 * ignores unchanged values; otherwise it recomputes FeatureCapable through
 * IsFeatureCapableFromStateChanges. Observers are notified only when FeatureCapable flips, not
 * merely because an input changed. GetCopy yields a detached snapshot carrying only that derived
 * flag.
 */
using Intel.Cst.Client;
using Intel.Cst.Core.SensorEvent;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Feature.Components;

internal partial class NoLockOnPresenceFeatureState : BaseFeatureState
{
    /// <summary>
    /// One lock guards every field; the property getters re-enter it from
    /// EvaluateFeatureCapableChange, which Monitor locks allow.
    /// </summary>
    private readonly object stateLock = new object();

    /// <summary>
    /// Defaults assume a full battery on AC power with every option allowed.
    /// </summary>
    private uint? batteryPercentage = 100;
    private OsPowerSourceChangeEvent.PowerSource? powerState = OsPowerSourceChangeEvent.PowerSource.AC;
    private bool enableOnBattery = true;
    private bool presenceCapable = true;
    private bool featureEnabled = true;

    /// <summary>
    /// Not computed in the constructor: it reads false until some setter changes a value and
    /// triggers a recalculation.
    /// </summary>
    private bool featureCapable;
    private HumanPresenceEvent.PresenceLevel currentCombinedPresenceLevel;

    public override FeatureType SourceFeatureType => FeatureType.NoLockOnPresence;

    [PrimaryStatusMember]
    public bool FeatureCapable { get { lock (stateLock) { return this.featureCapable; } } }

    public uint? BatteryPercentage
    {
        get { lock (stateLock) { return this.batteryPercentage; } }
        set { lock (stateLock)
            {
                if (this.batteryPercentage != value)
                {
                    this.batteryPercentage = value;
                    this.EvaluateFeatureCapableChange(nameof(BatteryPercentage));
                }
            }
        }
    }
    public OsPowerSourceChangeEvent.PowerSource? PowerState
    {
        get { lock (stateLock) { return this.powerState; } }
        set { lock (stateLock)
            {
                if (this.powerState != value)
                {
                    this.powerState = value;
                    this.EvaluateFeatureCapableChange(nameof(PowerState));
                }
            }
        }
    }
    public bool PresenceCapable
    {
        get { lock (stateLock) { return this.presenceCapable; } }
        set { lock (stateLock)
            {
                if (this.presenceCapable != value)
                {
                    presenceCapable = value;
                    this.EvaluateFeatureCapableChange(nameof(PresenceCapable));
                }
            }
        }
    }
    public bool FeatureEnabled
    {
        get { lock (stateLock) { return this.featureEnabled; } }
        set { lock (stateLock)
            {
                if (this.featureEnabled != value)
                {
                    this.featureEnabled = value;
                    this.EvaluateFeatureCapableChange(nameof(this.featureEnabled));
                }
            }
        }
    }
    public bool EnableOnBattery
    {
        get { lock (stateLock) { return this.enableOnBattery; } }
        set
        {
            lock (stateLock)
            {
                if (this.enableOnBattery != value)
                {
                    this.enableOnBattery = value;
                    this.EvaluateFeatureCapableChange(nameof(EnableOnBattery));
                }
            }
        }
    }

    public HumanPresenceEvent.PresenceLevel CurrentCombinedPresenceLevel
    {
        get { lock (stateLock) { return this.currentCombinedPresenceLevel; } }
        set { lock (stateLock)
            {
                if (currentCombinedPresenceLevel != value)
                {
                    currentCombinedPresenceLevel = value;
                    this.EvaluateFeatureCapableChange(nameof(CurrentCombinedPresenceLevel));
                }
            }
        }
    }

    public NoLockOnPresenceFeatureState(ILoggerFactory? loggerFactory,
        Func<Task>? notifyObservers)
        : base(loggerFactory?.CreateLogger<NoLockOnPresenceFeatureState>(), notifyObservers)
    { }
    private NoLockOnPresenceFeatureState(bool featureCapable)
        : base(null, null)
    {
        this.featureCapable = featureCapable;
    }

    private void EvaluateFeatureCapableChange(string triggerField)
    {
        // Captured before recomputing so the comparison sees the old value. This runs inside the
        // setter's lock, so no other setter can change it in between.
        bool previous = this.FeatureCapable;
        this.featureCapable = this.IsFeatureCapableFromStateChanges();

        this.CheckFeatureCapableChange(triggerField, previous);
    }

    private void CheckFeatureCapableChange(string triggerField, bool previous)
    {
        if (previous != this.FeatureCapable)
        {
            // Called while stateLock is still held; the base class runs the callback
            // fire-and-forget.
            NotifyOnChange(triggerField);
        }
    }

    public override IFeatureState GetCopy()
    {
        lock (stateLock)
        {
            // The copy has no logger or observers, so changing its properties never notifies.
            // Every field other than featureCapable takes its defaults.
            return new NoLockOnPresenceFeatureState(this.featureCapable);
        }
    }
}
