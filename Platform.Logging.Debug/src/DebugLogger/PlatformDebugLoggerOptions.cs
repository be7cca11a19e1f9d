/*
 * Debug logger options; a null ShowCategoryInformation still shows categories.
 */
namespace Platform.Logging.DebugLogger
{
	public class PlatformDebugLoggerOptions : PlatformBatchLoggerOptions
	{
		public bool? ShowCategoryInformation { get; set; }
	}
}
