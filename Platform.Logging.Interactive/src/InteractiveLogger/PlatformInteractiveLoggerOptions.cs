/*
 * Options for the interactive logger; it adds no settings to the batch logger options.
 */
namespace Platform.Logging.InteractiveLogger
{
    public class PlatformInteractiveLoggerOptions : PlatformBatchLoggerOptions
    {
    }
}
