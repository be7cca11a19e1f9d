/*
 * Adds the target URL and the server name sent with each entry.
 */
namespace Platform.Logging.HttpLogger
{
  public class PlatformHttpLoggerOptions : PlatformBatchLoggerOptions
  {
    public string Url { get; set; }
    public string ServerName { get; set; }
  }
}
