/*
 * Category logger for the debug provider, passing provider and category to its batch base
 * unchanged.
 */
namespace Platform.Logging.ConsoleLogger;

public class PlatformDebugLogger : PlatformBatchLogger<PlatformDebugLoggerOptions>
{
    public PlatformDebugLogger(PlatformDebugLoggerProvider provider, string category) : base(provider, category)
    {
    }
}
