namespace Platform.Logging.HttpLogger
{
    /// <summary>
    /// Implementation of ILogger that writes batch of logger messages using Http post request.
    /// </summary>
    public class PlatformHttpLogger : PlatformBatchLogger<PlatformHttpLoggerOptions>
    {
        /// <summary>
        /// Instantiates a platform batch logger.
        /// </summary>
        public PlatformHttpLogger(PlatformHttpLoggerProvider provider, string categoryName) : base(provider, categoryName)
        {
        }
    }
}
