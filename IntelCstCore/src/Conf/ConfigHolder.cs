using Intel.Cst.Core.Bus;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Core.Conf
{
    /// <summary>
    /// Interface used to interact with the holder that supplies config files for the service
    /// </summary>
    internal class ConfigHolder : IConfigHolder
    {
        /// <summary>
        /// Lock for access to user settings map
        /// </summary>
        private readonly ReaderWriterLockSlim locker = new();

        /// <summary>
        /// Dictionary mapping configuration type and user to relative filename
        /// </summary>
        private readonly IDictionary<Tuple<Type, string>, ConfigItem> confMap = new Dictionary<Tuple<Type, string>, ConfigItem>();

        /// <inheritdoc/>
        public T GetConfig<T>(string name = "") where T : IConfig, new()
        {
            // The key pairs the type with the name, so one config type stored under different
            // names gives separate entries, each with its own value and bus. The default name ""
            // is the shared entry.
            var key = new Tuple<Type, string>(typeof(T), name);
            ConfigItem? item;

            // The upgradeable read lock makes lookup and insert one step. Only one thread can hold
            // it at a time, so two callers cannot both create an entry for the same key.
            locker.EnterUpgradeableReadLock();
            try
            {
                if (!confMap.TryGetValue(key, out item))
                {
                    locker.EnterWriteLock();
                    try
                    {
                        // A key never saved starts from T's parameterless constructor defaults.
                        // This only fills the in-memory map; nothing is written to a file here.
                        T conf = new();

                        item = new ConfigItem
                        {
                            Type = typeof(T),
                            Val = conf,
                            Bus = new EventBus<T>(null, null, null),
                        };
                        confMap[key] = item;
                    }
                    finally
                    {
                        locker.ExitWriteLock();
                    }
                }
            }
            finally
            {
                locker.ExitUpgradeableReadLock();
            }

            // The cast holds because the key includes typeof(T), so the stored value was created
            // or saved as a T.
            return (T)item.Val;
        }

        /// <inheritdoc/>
        public Tuple<bool, string> SaveConfig<T>(T config, string name = "") where T : IConfig, new()
        {
            // Failures are reported through the returned tuple as (false, exception message)
            // rather than thrown.
            bool succeeded = true;
            string resultMessage = "";
            var key = new Tuple<Type, string>(typeof(T), name);

            locker.EnterWriteLock();
            try
            {
                bool newKey = false;

                // A new key stores and publishes the value. A value that differs by T's Equals
                // replaces it and publishes, as does the stored instance itself, which may have
                // been changed in place. An equal value changes nothing, so listeners get no
                // event for unchanged saves.
                if (!confMap.TryGetValue(key, out var item))
                {
                    item = new ConfigItem
                    {
                        Type = typeof(T),
                        Val = config,
                        Bus = new EventBus<T>(null, null, null),
                    };
                    newKey = true;
                }
                else if (ReferenceEquals(item.Val, config) || !item.Val.Equals(config))
                {
                    item.Val = config;
                    newKey = true;
                }

                if (newKey)
                {
                    confMap[key] = item;

                    var bus = (IEventBus<T>)item.Bus!;
                    // The write is started and not awaited. Its outcome never affects the returned
                    // result, and it can run after the write lock is released.
                    _ = Task.Run(async () => await bus.WriteAsync(config));
                }
            }
            catch (Exception e)
            {
                succeeded = false;
                resultMessage = e.Message;
            }
            finally
            {
                locker.ExitWriteLock();
            }

            return new Tuple<bool, string>(
                succeeded,
                resultMessage);
        }

        /// <inheritdoc/>
        public Bus.ISubscription<T> GetChangeListener<T>(string name = "") where T : IConfig, new()
        {
            Bus.ISubscription<T>? ret = null;
            try
            {
                var key = new Tuple<Type, string>(typeof(T), name);

                locker.EnterUpgradeableReadLock();

                try
                {
                    // A missing key is created exactly as in GetConfig, so a listener can be taken
                    // before any save.
                    if (!confMap.TryGetValue(key, out var item))
                    {
                        locker.EnterWriteLock();

                        try
                        {
                            T conf = new T();

                            item = new ConfigItem
                            {
                                Type = typeof(T),
                                Val = conf,
                                Bus = new EventBus<T>(null, null, null),
                            };

                            confMap[key] = item;
                        }
                        finally
                        {
                            locker.ExitWriteLock();
                        }
                    }

                    var bus = (IEventBus<T>)item.Bus!;
                    // The listener is created before the current value is written to the bus
                    // below.
                    ret = bus.Listener();

                    // kick off pass-through write
                    _ = Task.Run(async () => await bus.WriteAsync((T)item.Val));
                }
                finally
                {
                    locker.ExitUpgradeableReadLock();
                }
            }
            catch (Exception)
            {
                // ret is non-null only once Listener() has succeeded. Disposing it here keeps a
                // failed call from leaving a live subscription behind.
                ret?.Dispose();
                throw;
            }

            return ret;
        }

        /// <inheritdoc/>
        public IEnumerator<Tuple<IConfig, string>> GetEnumerator()
        {
            locker.EnterUpgradeableReadLock();
            try
            {
                // The map is copied under the lock, so enumeration runs on a snapshot without
                // holding the lock. Saves made later are not seen.
                return new ConfigEnum(new Dictionary<Tuple<Type, string>, ConfigItem>(confMap));
            }
            finally
            {
                locker.ExitUpgradeableReadLock();
            }
        }

        private IEnumerator GetEnumerator1()
        {
            return GetEnumerator();
        }

        /// <inheritdoc/>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator1();
        }

        /// <summary>
        /// Class to hold the config and the bus.
        /// </summary>
        private class ConfigItem
        {
            /// <summary>
            /// The type of the config being stored here.
            /// </summary>
            public Type Type = default!;

            /// <summary>
            /// The config being stored here.
            /// </summary>
            public IConfig Val = default!;

            /// <summary>
            /// The event bus already correctly typed for this, stored in an object variable.
            /// </summary>
            public object? Bus;
        }

        /// <summary>
        /// Custom enumerator class for mapping to desired structure.
        /// Enumerates over a snapshot of the conf map taken when created.
        /// </summary>
        private class ConfigEnum : IEnumerator<Tuple<IConfig, string>>
        {
            /// <summary>
            /// Stores the enumerator for the underlying conf map
            /// </summary>
            private readonly IEnumerator<KeyValuePair<Tuple<Type, string>, ConfigItem>> confMapEnum;

            /// <summary>
            /// Initializes a new instance of the <see cref="ConfigEnum"/> class
            /// </summary>
            /// <param name="confMap">The underlying conf map</param>
            public ConfigEnum(IDictionary<Tuple<Type, string>, ConfigItem> confMap)
            {
                confMapEnum = confMap.GetEnumerator();
            }

            /// <inheritdoc/>
            public bool MoveNext()
            {
                return confMapEnum.MoveNext();
            }

            /// <inheritdoc/>
            public void Reset()
            {
                confMapEnum.Reset();
            }

            /// <inheritdoc/>
            object IEnumerator.Current => Current1;

            private object Current1 => Current;

            /// <inheritdoc/>
            public Tuple<IConfig, string> Current
            {
                get
                {
                    var (key, item) = confMapEnum.Current;
                    (Type type, string name) = key;
                    // Only the value and its name are yielded; the type part of the key is
                    // dropped.
                    return new Tuple<IConfig, string>(item.Val, name);
                }
            }

            /// <inheritdoc/>
            public void Dispose()
            {
                confMapEnum.Dispose();
            }
        }
    }
}
