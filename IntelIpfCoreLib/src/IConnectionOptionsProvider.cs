namespace Intel.Ipf.CoreLib
{
    /// <summary>
    /// Provides the options used for a connection
    /// </summary>
    public interface IConnectionOptionsProvider
    {
        /// <summary>
        /// Get the connection options
        /// </summary>
        /// <returns>the options</returns>
        ConnectionOptions GetOptions();
    }
}
