/*
 * One-way notification message carrying a NotificationType and an optional string payload.
 */
using Newtonsoft.Json;

namespace Intel.Cst.Ipc
{
    class HelperServiceNotificationMessage : HelperServiceGenericMessage
    {
        /// <summary>
        /// The JsonIgnore members stay local to each process and are not written to the pipe.
        /// </summary>
        [JsonIgnore]
        public string requestorUsername;
        [JsonIgnore]
        public long? SessionID { get; set; }

        [JsonProperty(Required = Required.Always)]
        public NotificationType NotificationType { get; private set; }

        /// <summary>
        /// AllowNull means the property must appear in the JSON but may be null.
        /// </summary>
        [JsonProperty(Required = Required.AllowNull)]
        public string NotificationPayload { get; private set; }

        public HelperServiceNotificationMessage(NotificationType notificationType, string notificationPayload = null)
        {
            NotificationType = notificationType;
            NotificationPayload = notificationPayload;
        }
    }
}
