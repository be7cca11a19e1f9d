namespace Platform.Logging.DebugLogger
{
	/// <summary>
	/// Batching and category handling come from the base class; this type only ties the batch
	/// logger to the debug provider's options.
	/// </summary>
	public class PlatformDebugLogger : PlatformBatchLogger<PlatformDebugLoggerOptions>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="PlatformDebugLogger"/> class.
		/// </summary>
		/// <param name="provider">Provides a <see cref="PlatformDebugLoggerProvider"/> instance</param>
		/// <param name="category">The category name for the logger.</param>
		public PlatformDebugLogger(PlatformDebugLoggerProvider provider, string category) : base(provider, category)
		{
		}
	}
}
