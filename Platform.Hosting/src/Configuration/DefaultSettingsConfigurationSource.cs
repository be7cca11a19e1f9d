/*
 * Configuration source that returns the same static provider from every Build call, so all
 * configurations built with it share one provider and its data.
 */
using Microsoft.Extensions.Configuration;

namespace Platform.Hosting.Configuration
{
    /// <summary>
    /// <para>
    /// Represents the default setting configuration source.
    /// </para>
    /// </summary>
    /// <seealso cref="Microsoft.Extensions.Configuration.IConfigurationSource"/>
    /// <seealso cref="Microsoft.Extensions.Configuration.IConfigurationProvider"/>
    /// <seealso cref="Microsoft.Extensions.Configuration.IConfigurationBuilder"/>
    public class DefaultSettingsConfigurationSource : IConfigurationSource
    {
        /// <summary>
        /// Being static, this provider is shared by every instance of this source in the process.
        /// </summary>
        private static readonly DefaultSettingsConfigurationProvider SingletonProvider = new DefaultSettingsConfigurationProvider();

        /// <inheritdoc />
        public IConfigurationProvider Build(IConfigurationBuilder builder) => SingletonProvider;

        internal DefaultSettingsConfigurationProvider GetProvider() => SingletonProvider;

        /// <summary>
        /// Reads a key directly from the shared provider, without going through any built
        /// configuration.
        /// </summary>
        public bool TryGet(string name, out string value) => SingletonProvider.TryGet(name, out value);
    }
}
