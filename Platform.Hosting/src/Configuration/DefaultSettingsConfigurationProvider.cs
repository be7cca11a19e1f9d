using Microsoft.Extensions.Configuration;

namespace Platform.Hosting.Configuration
{
    /// <summary>
    /// <para>
    /// Represents the default setting configuration provider.
    /// </para>
    /// </summary>
    public class DefaultSettingsConfigurationProvider : ConfigurationProvider
    {
    }
}
