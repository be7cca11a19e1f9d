/*
 * Options type for the Blazor logger; it adds no settings to the batch logger options.
 */
namespace Platform.Logging.BlazorLogger
{
	public class PlatformBlazorLoggerOptions : PlatformBatchLoggerOptions
	{
	}
}
