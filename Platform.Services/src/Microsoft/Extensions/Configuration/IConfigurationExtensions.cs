using System;
using System.Reflection;

namespace Microsoft.Extensions.Configuration
{
    /// <summary>
    /// <para>
    /// Provides a set of <see cref="IConfiguration"/> extensions.
    /// </para>
    /// </summary>
    public static class IConfigurationExtensions
    {
        /// <summary>
        /// Returns the argument when it already is a root; otherwise reads the root out of the
        /// object by reflection.
        /// </summary>
        public static IConfigurationRoot GetConfigurationRoot(this IConfiguration configuration) => configuration is IConfigurationRoot root ? root : configuration.GetRoot();

        /// <summary>
        /// Relies on the runtime type declaring a non-public instance field named _root that holds
        /// the root.
        /// </summary>
        private static IConfigurationRoot GetRoot(this IConfiguration configuration) => (IConfigurationRoot)configuration.GetType().GetField("_root", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(configuration);

        public static IConfiguration GetPath(this IConfiguration configuration, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return configuration;
            }

            // A leading colon makes the path absolute: ":a:b" is resolved as "a:b" from the root
            // instead of from this section.
            if (path.StartsWith(":"))
            {
                path = path.TrimStart(path[0]);

                configuration = configuration.GetConfigurationRoot();
            }

            // Each colon-separated key descends one level, so "a:b" yields section b under a.
            foreach (var key in path.Split(":"))
            {
                configuration = configuration.GetSection(key);

                if (configuration is null)
                {
                    break;
                }
            }

            return configuration;
        }
    }
}
