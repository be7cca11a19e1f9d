/*
 * Blazor logger type that only forwards its provider and category to the base batch logger.
 */
namespace Platform.Logging.BlazorLogger
{
	public class PlatformBlazorLogger : PlatformBatchLogger<PlatformBlazorLoggerOptions>
	{
		public PlatformBlazorLogger(PlatformBlazorLoggerProvider provider, string category) : base (provider, category)
		{
		}
	}
}
