using Intel.Cst.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;

namespace Intel.Cst.Core.Conf
{
    /// <summary>
    /// Application-wide settings (FeatureType.Application): which client events are sent, and the
    /// timings of the proximity and correlation event sources.
    /// </summary>
    [Obfuscation(Exclude = true)]
    internal class AppOptions : IFeatureConfig
    {
        /// <summary>
        /// Initial SensorCorrelationEventSource reset interval, in milliseconds.
        /// </summary>
        private const int DEFAULT_CORRELATION_RESET_TIME = 120000;
        private const int OPTION_MILLISECOND_MIN = 0;

        public bool MonitorApp { get; set; }
        public string AppName { get; set; }

        /// <summary>
        /// Subscription names (EventTypeMap.EventSubscriptionNames) of the events clients receive;
        /// all of them by default. Replace keeps Newtonsoft from appending a file's list to the
        /// default one.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> EnabledEvents { get; set; } = EventTypeMap.EventSubscriptionNames.Values.ToList();
        public bool PrivacyEnabled { get; set; }
        public int CorrelationResetTime { get; set; } = DEFAULT_CORRELATION_RESET_TIME;

        /// <summary>
        /// Milliseconds proximity readings are held back after one is sent; 0 turns throttling
        /// off.
        /// </summary>
        public int ProximityCooldownTime { get; set; }
        public int HidActiveDelay { get; set; }

        /// <summary>
        /// Events without a subscription name cannot be turned off and are always allowed, as in
        /// NotifyClientActionHandler.
        /// </summary>
        public bool OkToSubscribeToEvent(EventType eventType)
        {
            return !EventTypeMap.EventSubscriptionNames.TryGetValue(eventType, out string name) || EnabledEvents.Contains(name);
        }

        public FeatureSetting AsClientFeatureSetting()
        {
            return new AppFeatures()
            {
                MonitorApp = MonitorApp,
                AppName = AppName,
                EnabledEvents = new List<string>(EnabledEvents),
                PrivacyEnabled = PrivacyEnabled,
                CorrelationResetTime = CorrelationResetTime,
                ProximityCooldownTime = ProximityCooldownTime,
                HidActiveDelay = HidActiveDelay,
            };
        }

        /// <summary>
        /// Works on a clone. On a null value, an unknown property or a failed conversion it returns
        /// null and leaves the current options untouched.
        /// </summary>
        public IFeatureConfig UpdateOptionFromFeatureProperty(FeatureProperty featureProperty, object propertyValue)
        {
            var newOptions = (AppOptions)Clone();
            try
            {
                if (propertyValue == null) throw new NotImplementedException();
                switch (featureProperty)
                {
                    case FeatureProperty.MonitorApp:
                        newOptions.MonitorApp = Convert.ToBoolean(propertyValue);
                        break;
                    case FeatureProperty.AppName:
                        newOptions.AppName = propertyValue.ToString();
                        break;
                    case FeatureProperty.EnabledEvents:
                        // A list arrives from the pipe as a JSON array, or as its JSON text.
                        newOptions.EnabledEvents = propertyValue is string text
                            ? JsonConvert.DeserializeObject<List<string>>(text)
                            : JToken.FromObject(propertyValue).ToObject<List<string>>();
                        break;
                    case FeatureProperty.PrivacyEnabled:
                        newOptions.PrivacyEnabled = Convert.ToBoolean(propertyValue);
                        break;
                    case FeatureProperty.CorrelationResetTime:
                        newOptions.CorrelationResetTime = Convert.ToInt32(propertyValue);
                        break;
                    case FeatureProperty.ProximityCooldownTime:
                        newOptions.ProximityCooldownTime = Convert.ToInt32(propertyValue);
                        break;
                    case FeatureProperty.HidActiveDelay:
                        newOptions.HidActiveDelay = Convert.ToInt32(propertyValue);
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }
            catch (Exception)
            {
                return null;
            }
            return newOptions;
        }

        public void SetFromClientFeatureSetting(FeatureSetting settings)
        {
            throw new NotSupportedException();
        }

        public Tuple<bool, string> Validate()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Negative times become their defaults; a missing event list becomes empty.
        /// </summary>
        public void Normalize()
        {
            EnabledEvents ??= new List<string>();
            CorrelationResetTime = OptionsValidator.NormalizeNumericOption(CorrelationResetTime, OPTION_MILLISECOND_MIN, int.MaxValue, DEFAULT_CORRELATION_RESET_TIME);
            ProximityCooldownTime = OptionsValidator.NormalizeNumericOption(ProximityCooldownTime, OPTION_MILLISECOND_MIN, int.MaxValue, 0);
            HidActiveDelay = OptionsValidator.NormalizeNumericOption(HidActiveDelay, OPTION_MILLISECOND_MIN, int.MaxValue, 0);
        }

        public object Clone()
        {
            return new AppOptions()
            {
                MonitorApp = MonitorApp,
                AppName = AppName,
                EnabledEvents = EnabledEvents == null ? null : new List<string>(EnabledEvents),
                PrivacyEnabled = PrivacyEnabled,
                CorrelationResetTime = CorrelationResetTime,
                ProximityCooldownTime = ProximityCooldownTime,
                HidActiveDelay = HidActiveDelay,
            };
        }

        /// <summary>
        /// Equality covers every setting, so a change listener hears only real changes.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is AppOptions other &&
                MonitorApp == other.MonitorApp &&
                AppName == other.AppName &&
                (EnabledEvents ?? new List<string>()).SequenceEqual(other.EnabledEvents ?? new List<string>()) &&
                PrivacyEnabled == other.PrivacyEnabled &&
                CorrelationResetTime == other.CorrelationResetTime &&
                ProximityCooldownTime == other.ProximityCooldownTime &&
                HidActiveDelay == other.HidActiveDelay;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(MonitorApp, AppName, PrivacyEnabled, CorrelationResetTime, ProximityCooldownTime, HidActiveDelay);
        }
    }
}
