using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;
using Platform.Hosting.Options;

namespace Platform.Hosting.Blazor
{
	/// <summary>
	/// Dependency injection service registration and configuration.
	/// </summary>
	[GenerateRegistrations(false)]
	public static class Module
	{
		/// <summary>
		/// Add configuration specified in this library to the system.
		/// </summary>
		/// <param name="services">Service collection to add to.</param>
		/// <param name="configuration">Configuration to bind the options from.</param>
		/// <returns>The modified service collection.</returns>
		[GeneratedCode("Platform.DependencyInjection.SourceGenerators.Generators.ObservableGenerator", "5.3.411.0")]
		[ExcludeFromCodeCoverage]
		public static IServiceCollection ConfigureServices(this IServiceCollection services, IConfiguration? configuration = null) => services
			.Configure<BlazorOptions>(configuration.GetPath(":App"));
	}
}
