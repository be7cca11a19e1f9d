using Platform.DependencyInjection;

namespace Platform.Hosting.Options
{
	/// <summary>
	/// Configuration for Host.
	/// </summary>
	[OptionsRegistration(":App")]
	internal class BlazorOptions
	{
		/// <summary>
		/// Gets or sets environment, used to configure Host for Development or Production.
		/// </summary>
		public string Environment { get; set; }

		/// <summary>
		/// Gets or sets address js application is running under.
		/// </summary>
		public string BaseAddress { get; set; }

		/// <summary>
		/// Gets or sets protocol (http or https) js application is running under.
		/// </summary>
		public string BaseScheme { get; set; }

		/// <summary>
		/// Gets or sets hostname only js application is running under.
		/// </summary>
		public string BaseHostname { get; set; }

		/// <summary>
		/// Gets or sets port (if any) js application is running under.
		/// </summary>
		public int? BasePort { get; set; }
	}
}
