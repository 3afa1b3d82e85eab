using System;

namespace Intel.Cst.Core.Conf
{
    /// <inheritdoc/>
    internal class ConfigProvider<T> : IConfigProvider<T> where T : class, IConfig, new()
    {
        private readonly IConfigHolder holder;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigProvider{T}"/> class
        /// </summary>
        /// <param name="holder">The underlying holder with the configs</param>
        public ConfigProvider(IConfigHolder holder)
        {
            this.holder = holder;
        }

        /// <inheritdoc/>
        public T GetConfig(string name = "")
        {
            // Every call goes to the shared holder, so all providers for the same T and name read,
            // save and listen on the same entry.
            return holder.GetConfig<T>(name);
        }

        /// <inheritdoc/>
        public Tuple<bool, string> SaveConfig(T config, string name = "")
        {
            return holder.SaveConfig<T>(config, name);
        }

        /// <inheritdoc/>
        public Bus.ISubscription<T> GetChangeListener(string name = "")
        {
            return holder.GetChangeListener<T>(name);
        }
    }
}
