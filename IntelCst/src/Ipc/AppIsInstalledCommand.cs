/*
 * JSON payload naming one application; deserializing fails unless the AppName property is present.
 */
using Newtonsoft.Json;

namespace Intel.Cst.Ipc
{
    class AppIsInstalledCommand
    {
        [JsonProperty(Required = Required.Always)]
        public string AppName { get; private set; }
        public AppIsInstalledCommand(string appName)
        {
            AppName = appName;
        }
    }
}
