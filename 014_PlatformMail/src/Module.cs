namespace Platform.Mail
{
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using DependencyInjection;
    using Options;
    using Services;

    /// <summary>
    /// A mail module.
    /// </summary>
    [GenerateRegistrations(false)]
    public static class Module
    {
        /// <summary>
        /// Configures the services.
        /// </summary>
        /// <param name="services">The services.</param>
        /// <param name="configuration">The configuration.</param>
        public static void ConfigureServices(IServiceCollection services, IConfiguration configuration = null)
        {
            // Both lines bind the same "EMail" section. EMailOptions reads it as a dictionary of
            // named server profiles, and EMailSettings reads it as the single default profile used
            // when no server name is given.
            services.Configure<EMailOptions>(configuration.GetPath("EMail"));
            services.Configure<EMailSettings>(configuration.GetPath("EMail"));
            services.AddSingleton<IEMailService, EMailService>();
        }
    }
}
