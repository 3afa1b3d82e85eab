/*
 * Json.NET binder that limits type-name resolution to a fixed list of message and payload types,
 * so JSON naming any other type does not resolve to a .NET type here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Serialization;

namespace Intel.Cst.Ipc
{
    class MessageSerializationBinder : DefaultSerializationBinder
    {
        private readonly IList<Type> allowedTypes;

        public MessageSerializationBinder()
        {
            allowedTypes = new List<Type>
            {
                typeof(EventMessage),
                typeof(FeatureErrorMessage),
                typeof(FeatureSuccessMessage),
                typeof(Client.Error),
                typeof(Client.LockFeatures),
                typeof(Client.WakeFeatures),
                typeof(Client.NoLockOnPresenceFeatures),
                typeof(Client.AppFeatures),
                typeof(Client.AdaptiveDimmingFeatures),
                typeof(RequestErrorMessage),
                typeof(Client.FeatureCapability),
                typeof(ExecuteCommandRequestMessage),
                typeof(ExecuteCommandResponseMessage), 
                typeof(SdkHandshakeRequestMessage), 
                typeof(SdkHandshakeResponseMessage),
                typeof(HelperServiceHelloMessage),
                typeof(HelperServiceCommandMessage),
                typeof(HelperServiceCommandResponseMessage),
                typeof(HelperServiceNotificationMessage)
            };
        }

        /// <summary>
        /// Replaces the default list entirely, so any type missing from the passed list can no
        /// longer be bound.
        /// </summary>
        public MessageSerializationBinder(IList<Type> allowedTypes)
        {
            this.allowedTypes = allowedTypes;
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            // Matches on the full type name only and ignores the assembly name from the JSON.
            // Returns null for names that are not listed, and SingleOrDefault throws if the list
            // holds two types with the same full name.
            return allowedTypes.SingleOrDefault(allowedType => allowedType.FullName == typeName);
        }
    }
}
