/*
 * Converts messages to and from JSON text with Json.NET, routing both directions through
 * MessageSerializationBinder. Outgoing text carries a type name on every object, and incoming text
 * is resolved to a concrete BaseMessage subtype from the type names it contains.
 */
using Newtonsoft.Json;
using System.Linq;

namespace Intel.Cst.Ipc
{
    class JsonMessageTranslator : IMessageDeserializer, IMessageSerializer
    {
        private readonly JsonSerializerSettings serializerSettings = new JsonSerializerSettings()
        {
            TypeNameHandling = TypeNameHandling.All,
            SerializationBinder = new MessageSerializationBinder()
        };

        private readonly JsonSerializerSettings deserializerSettings = new JsonSerializerSettings()
        {
            TypeNameHandling = TypeNameHandling.Auto,
            SerializationBinder = new MessageSerializationBinder()
        };

        /// <summary>
        /// The declared BaseMessage type only fixes the return type; the embedded type name chooses
        /// the object built, so callers test the result with is.
        /// </summary>
        public BaseMessage Deserialize(string theMessage)
        {
            return JsonConvert.DeserializeObject<BaseMessage>(theMessage, deserializerSettings);
        }

        public string Serialize(BaseMessage theMessage)
        {
            return JsonConvert.SerializeObject(theMessage, serializerSettings);
        }
    }
}
