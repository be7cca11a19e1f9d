/*
 * Holds the base address and path that the HTTP provider joins into its post URL.
 */
namespace Platform.Logging.HttpLogger
{
    /// <summary>
    /// Batch logger options
    /// </summary>
    public class PlatformHttpLoggerOptions : PlatformBatchLoggerOptions
    {
        public string? Path { get; set; }
        public string? Address { get; set; }
    }
}
