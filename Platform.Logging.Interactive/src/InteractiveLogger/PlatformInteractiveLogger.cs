/*
 * Logger created by the interactive provider for one category; it adds nothing beyond passing both
 * to the batch logger base.
 */
namespace Platform.Logging.InteractiveLogger
{
    public class PlatformInteractiveLogger : PlatformBatchLogger<PlatformInteractiveLoggerOptions>
    {
        public PlatformInteractiveLogger(
            PlatformInteractiveLoggerProvider provider,
            string categoryName)
            : base(provider, categoryName)
        {
        }
    }
}
