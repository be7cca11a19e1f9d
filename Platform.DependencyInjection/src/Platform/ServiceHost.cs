using System;

namespace Platform
{
	/// <summary>
	/// Service host
	/// </summary>
	public class ServiceHost
	{
		/// <summary>
		/// One process-wide provider with no locking; the last SetProvider call wins, and the value
		/// is null until the first call.
		/// </summary>
		private static IServiceProvider _ServiceProvider;
		/// <summary>
		/// Set service provider
		/// </summary>
		/// <param name="serviceProvider">Service provider.</param>
		public static void SetProvider(IServiceProvider serviceProvider)
		{
			_ServiceProvider = serviceProvider;
		}

		/// <summary>
		/// Service provider
		/// </summary>
		/// <value>The service provider.</value>
		public static IServiceProvider ServiceProvider
		{
			get
			{
				// May be null when read before SetProvider has been called.
				return _ServiceProvider;
			}
		}
	}
}
