/*
 * Wraps one configuration section so its value resolves variables against the root, while key,
 * path and writes pass through unchanged.
 */
using Microsoft.Extensions.Configuration;

namespace Platform.Hosting.Configuration
{
    internal class ConfigurationSectionWithVariables : ConfigurationWithVariables, IConfigurationSection
    {
        private readonly IConfigurationSection ConfigurationSection;

        public ConfigurationSectionWithVariables(IConfigurationSection configuration, IConfigurationRoot configurationRoot) : base(configuration, configurationRoot) => ConfigurationSection = configuration;

        public string Key => ConfigurationSection.Key;

        public string Path => ConfigurationSection.Path;

        public string Value
        {
            // Only reads are resolved; the setter stores the raw text, so any variables stay
            // unresolved in the underlying section.
            get => ReplaceVariables(ConfigurationSection.Value);
            set => ConfigurationSection.Value = value;
        }
    }
}
