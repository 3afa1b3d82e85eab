using System.Runtime.Versioning;

namespace Intel.Cst.Core.Util.Registry
{
    /// <summary>
    /// Linux has no registry: every value reads as not set (null, or false for switches) and
    /// writes are dropped, so callers without a catch keep their defaults.
    /// </summary>
    [SupportedOSPlatform("linux")]
    internal class LinuxRegistryAccessor : IRegistryAccessor
    {
        public string GetRegistryValue(string key) => null;

        public string GetRegistryValue(string rootKey, string subKey) => null;

        public bool GetBoolRegistryValue(string rootKey, string subKey) => false;

        public void SetRegistryValue(string subKey, string value) { }

        public void SetRegistryValue(string rootKey, string subKey, string value) { }
    }
}
