/*
 * Extension methods that find the configuration root from any IConfiguration and walk a
 * colon-separated path of sections, where a leading colon starts the walk at the root instead of
 * the current node.
 */
using System.Reflection;
using Platform;

namespace Microsoft.Extensions.Configuration
{
	/// <summary>
	/// Configuration extensions
	/// </summary>
	public static class IConfigurationExtensions
	{
		/// <summary>
		/// Get configuration root
		/// </summary>
		/// <param name="configuration">Configuration.</param>
		public static IConfigurationRoot GetConfigurationRoot(this IConfiguration configuration)
		{
			if (configuration is IConfigurationRoot root)
			{
				return root;
			}

			return configuration.GetRoot();
		}

		private static IConfigurationRoot GetRoot(this IConfiguration configuration)
		{
			// A non-root configuration is read through a private instance field named _root; a
			// type without that field makes GetField return null, so this call throws.
			return (IConfigurationRoot)configuration.GetType().GetField("_root", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(configuration);
		}

		/// <summary>
		/// Get configuration path
		/// </summary>
		/// <param name="configuration">Configuration.</param>
		/// <param name="path">Path.</param>
		public static IConfiguration GetPath(this IConfiguration configuration, string path)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				return configuration;
			}

			if (path.StartsWith(":"))
			{
				configuration = GetConfigurationRoot(configuration);
			}

			// Example: ":Db:Main" switches to the root, trims to "Db:Main", then descends into
			// section "Db" and then "Main".
			string[] parts = path.Trim(':').Split(':');
			foreach (string part in parts)
			{
				configuration = configuration.GetSection(part);
			}
			return configuration;
		}
	}
}
