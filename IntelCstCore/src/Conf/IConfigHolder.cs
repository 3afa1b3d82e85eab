/*
 * Declares an enumerable store of named configurations, each enumerated with its name, that can
 * get or save a config of a given type under a name, defaulting to empty, and subscribe to its
 * changes.
 */
using Intel.Cst.Core.Bus;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Intel.Cst.Core.Conf
{
    internal interface IConfigHolder: IEnumerable<Tuple<IConfig, string>>
    {
        public T GetConfig<T>(string name = "") where T: IConfig, new();
        Tuple<bool, string> SaveConfig<T>(T config, string name = "") where T : IConfig, new();

        ISubscription<T> GetChangeListener<T>(string name = "") where T : IConfig, new();
    }
}
