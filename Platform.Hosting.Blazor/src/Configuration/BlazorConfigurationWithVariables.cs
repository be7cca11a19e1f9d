using Microsoft.AspNetCore.Components.WebAssembly.Hosting;

namespace Platform.Hosting.Configuration
{
	/// <inheritdoc />
	/// <summary>
	/// WebAssemblyHostConfiguration intended for $(variable) substitution.
	/// </summary>
	internal class BlazorConfigurationWithVariables : WebAssemblyHostConfiguration
	{
		/// <inheritdoc />
		public BlazorConfigurationWithVariables()
		{
		}
	}
}
