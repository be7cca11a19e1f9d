/*
 * Interactive logger settings; they add nothing to the shared batch options.
 */
namespace Platform.Logging.InteractiveLogger
{
  public class PlatformInteractiveLoggerOptions : PlatformBatchLoggerOptions
  {
  }
}
