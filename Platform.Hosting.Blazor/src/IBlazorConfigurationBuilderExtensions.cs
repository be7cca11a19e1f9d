/*
 * Feeds a string dictionary of settings into a configuration builder as an in-memory source and
 * hands the same builder back for chaining.
 */
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Platform.Hosting;
// ReSharper disable UnusedMember.Global
#pragma warning disable 1591

// ReSharper disable once CheckNamespace
namespace Platform.Hosting
{
	public static class IBlazorConfigurationBuilderExtensions
	{
		public static IConfigurationBuilder InitializePlatformBlazorConfiguration(this IConfigurationBuilder builder, IDictionary<string, string> settings, Assembly? mainAssembly = null)
		{
			// A null dictionary adds no source at all.
			if (settings is not null)
				builder.AddInMemoryCollection(settings);
			return builder;
		}
	}
}
