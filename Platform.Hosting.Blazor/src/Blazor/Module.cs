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
	public static partial class Module
	{
	}
}
