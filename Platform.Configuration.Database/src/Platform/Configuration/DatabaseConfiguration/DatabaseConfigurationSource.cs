/*
 * Hands each Build call a new database provider, which reads its connection settings from the
 * configuration captured here, not from the builder passed in.
 */
using Microsoft.Extensions.Configuration;

namespace Platform.Configuration.DatabaseConfiguration {
    public class DatabaseConfigurationSource :IConfigurationSource {
        private readonly IConfiguration Configuration;

        public DatabaseConfigurationSource(IConfiguration configuration) {
            Configuration = configuration;
        }

        public IConfigurationProvider Build(IConfigurationBuilder builder) {
            return new DatabaseConfigurationProvider(Configuration);
        }
    }
}
