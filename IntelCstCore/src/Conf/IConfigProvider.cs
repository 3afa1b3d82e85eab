/*
 * Declares get, save and change subscription for a single config type T, each optionally keyed by
 * a name.
 */
using Intel.Cst.Core.Bus;
using System;

namespace Intel.Cst.Core.Conf
{
    internal interface IConfigProvider<T> where T : class, IConfig, new()
    {
        public T GetConfig(string name = "");
        Tuple<bool, string> SaveConfig(T config, string name = "");

        ISubscription<T> GetChangeListener(string name = "");
    }
}
