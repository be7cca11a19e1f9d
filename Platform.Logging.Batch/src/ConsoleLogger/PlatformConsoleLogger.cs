/*
 * Category logger for the console provider, passing provider and category to its batch base
 * unchanged.
 */
namespace Platform.Logging.ConsoleLogger;

public class PlatformConsoleLogger : PlatformBatchLogger<PlatformConsoleLoggerOptions>
{
    public PlatformConsoleLogger(PlatformConsoleLoggerProvider provider, string category) : base(provider, category)
    {
    }
}
