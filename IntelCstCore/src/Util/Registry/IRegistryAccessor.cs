/*
 * Reads and writes string registry values, either by a single key or by a root key and subkey, and
 * can also read a value as a bool.
 */
namespace Intel.Cst.Core.Util.Registry
{
    public interface IRegistryAccessor
    {
        string GetRegistryValue(string key);
        string GetRegistryValue(string rootKey, string subKey);
        bool GetBoolRegistryValue(string rootKey, string subKey);

        void SetRegistryValue(string subKey, string value);
        void SetRegistryValue(string rootKey, string subKey, string value);
    }
}
