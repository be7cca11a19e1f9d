using Microsoft.Extensions.Configuration;

namespace Platform.Hosting.Configuration
{
    /// <summary>
    /// Settings changed while the program runs; each change reloads the configuration.
    /// </summary>
    public interface IInteractiveConfigurationProvider : IConfigurationProvider
    {
    }

    /// <summary>
    /// One provider per source, so the service and the configuration share the same values.
    /// </summary>
    public class InteractiveConfigurationSource : IConfigurationSource
    {
        private readonly InteractiveConfigurationProvider Provider = new InteractiveConfigurationProvider();

        public IConfigurationProvider Build(IConfigurationBuilder builder) => Provider;

        internal InteractiveConfigurationProvider GetProvider() => Provider;
    }

    internal class InteractiveConfigurationProvider : ConfigurationProvider, IInteractiveConfigurationProvider
    {
        public override void Set(string key, string? value)
        {
            base.Set(key, value);
            OnReload();
        }
    }
}
