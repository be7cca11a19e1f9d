/*
 * Console provider settings; a null ShowCategoryInformation is treated as true when writing.
 */
namespace Platform.Logging.ConsoleLogger;

public class PlatformConsoleLoggerOptions : PlatformBatchLoggerOptions
{
    public bool? ShowCategoryInformation { get; set; }
}
