/*
 * Wraps a configuration root in ConfigurationRootWithVariables; every call creates a new wrapper.
 */
using Microsoft.Extensions.Configuration;
using Platform.Hosting.Configuration;

namespace Platform.Hosting
{
    public static class IConfigurationExtensions
    {
        public static IConfigurationRoot UseVariables(this IConfigurationRoot configuration) => new ConfigurationRootWithVariables(configuration);
    }
}
