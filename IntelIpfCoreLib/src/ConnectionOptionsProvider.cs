namespace Intel.Ipf.CoreLib
{
    /// <summary>
    /// Provider that takes optional options in constructor
    /// </summary>
    public class ConnectionOptionsProvider : IConnectionOptionsProvider
    {
        /// <summary>
        /// May hold null: the constructor stores whatever it receives, and the default argument is
        /// null.
        /// </summary>
        private readonly ConnectionOptions options;
        /// <summary>
        /// Construct this provider with options
        /// </summary>
        /// <param name="options">the options</param>
        public ConnectionOptionsProvider(ConnectionOptions? options = default)
        {
            // The instance is kept as given, so later changes to its properties show up in every
            // GetOptions call.
            this.options = options;
        }
        /// <inheritdoc/>
        public ConnectionOptions GetOptions()
        {
            return options;
        }
    }
}
