/*
 * Adds an optional file name, a per-file size limit and a total size limit, all null by default.
 */
namespace Platform.Logging.FileLogger
{
  public class PlatformFileLoggerOptions : PlatformBatchLoggerOptions
  {
    public string Filename { get; set; } = null;
    public int? FileSizeLimit { get; set; } = null;
    public int? TotalSizeLimit { get; set; } = null;
  }
}
