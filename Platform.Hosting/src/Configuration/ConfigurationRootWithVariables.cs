/*
 * Wraps a configuration root so reads resolve colon-prefixed variables, while provider listing and
 * reloads go straight to the wrapped root.
 */
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;

namespace Platform.Hosting.Configuration
{
    internal class ConfigurationRootWithVariables : ConfigurationWithVariables, IConfigurationRoot
    {
        /// <summary>
        /// The root is passed twice because it is both the source of reads and the root that
        /// variables are looked up in.
        /// </summary>
        public ConfigurationRootWithVariables(IConfigurationRoot configuration) : base(configuration, configuration)
        {
        }

        public IEnumerable<IConfigurationProvider> Providers => ConfigurationRoot.Providers;

        public void Reload() => ConfigurationRoot.Reload();
    }
}
