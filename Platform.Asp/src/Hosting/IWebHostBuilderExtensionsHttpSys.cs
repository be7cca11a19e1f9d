/*
 * Configures the HttpSys server from the "HttpSys" configuration section.
 * ConfigureWebHostPlatformHttpSys registers ConfigureHttpSys as the options callback. That
 * callback binds the section into an HttpSysConfigOptions object and copies across only the
 * settings that are present, so every other HttpSys default stays untouched. Numeric and flag
 * settings are copied directly, URL prefixes replace the existing list, and the timeout strings
 * are converted to TimeSpan values.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.HttpSys;
using Microsoft.Extensions.Configuration;
using static Platform.StringExtensions;
using static Platform.ConvertExtensions;
#nullable enable

namespace Platform.Hosting
{
    public static class IWebHostBuilderExtensionsHttpSys
    {
        public static IWebHostBuilder ConfigureWebHostPlatformHttpSys(this IWebHostBuilder builder, IConfiguration configuration)
        {
            return builder.UseHttpSys(options => ConfigureHttpSys(options, configuration));
        }

        /// <summary>
        /// Without a configuration the options keep all their defaults, and the method does not
        /// fail.
        /// </summary>
        static void ConfigureHttpSys(this HttpSysOptions options, IConfiguration configuration)
        {
            if (configuration is null)
            {
                return;
            }
            var configOptions = new HttpSysConfigOptions();
            // Binding into a fresh object leaves absent keys null. The HasValue and null checks
            // below rely on this to tell "not configured" from a real value.
            configuration.GetSection("HttpSys").Bind(configOptions);
            if (configOptions.MaxAccepts.HasValue)
            {
                options.MaxAccepts = configOptions.MaxAccepts.Value;
            }
            if (configOptions.MaxConnections.HasValue)
            {
                options.MaxConnections = configOptions.MaxConnections.Value;
            }
            if (configOptions.MaxRequestBodySize.HasValue)
            {
                options.MaxRequestBodySize = configOptions.MaxRequestBodySize.Value;
            }
            if (configOptions.RequestQueueLimit.HasValue)
            {
                options.RequestQueueLimit = configOptions.RequestQueueLimit.Value;
            }
            if (configOptions.RequestQueueMode.HasValue)
            {
                options.RequestQueueMode = configOptions.RequestQueueMode.Value;
            }
            if (configOptions.ThrowWriteExceptions.HasValue)
            {
                options.ThrowWriteExceptions = configOptions.ThrowWriteExceptions.Value;
            }
            if (configOptions.ThrowWriteExceptions.HasValue)
            {
                options.ThrowWriteExceptions = configOptions.ThrowWriteExceptions.Value;
            }
            if (configOptions.RequestQueueName != null)
            {
                options.RequestQueueName = configOptions.RequestQueueName;
            }
            if (configOptions.UrlPrefixes != null)
            {
                // Clearing first makes the configured list replace any prefixes already on the
                // options rather than add to them.
                options.UrlPrefixes.Clear();
                foreach (var prefix in configOptions.UrlPrefixes)
                {
                    options.UrlPrefixes.Add(prefix);
                }
            }
            if (configOptions.MinSendBytesPerSecond.HasValue)
            {
                options.Timeouts.MinSendBytesPerSecond = configOptions.MinSendBytesPerSecond.Value;
            }
            if (configOptions.TimeoutDrainEntityBody != null)
            {
                // ToTimeSpan receives the configured string together with the current timeout as
                // its second argument. The string property is declared non-nullable in
                // HttpSysConfigOptions, but it is null whenever the key is missing, which is why
                // it is checked.
                options.Timeouts.DrainEntityBody = configOptions.TimeoutDrainEntityBody.ToTimeSpan(options.Timeouts.DrainEntityBody);
            }
            if (configOptions.TimeoutEntityBody != null)
            {
                options.Timeouts.EntityBody = configOptions.TimeoutEntityBody.ToTimeSpan(options.Timeouts.EntityBody);
            }
            if (configOptions.TimeoutHeaderWait != null)
            {
                options.Timeouts.HeaderWait = configOptions.TimeoutHeaderWait.ToTimeSpan(options.Timeouts.HeaderWait);
            }
            if (configOptions.TimeoutIdleConnection != null)
            {
                options.Timeouts.IdleConnection = configOptions.TimeoutIdleConnection.ToTimeSpan(options.Timeouts.IdleConnection);
            }
            if (configOptions.TimeoutRequestQueue != null)
            {
                options.Timeouts.RequestQueue = configOptions.TimeoutRequestQueue.ToTimeSpan(options.Timeouts.RequestQueue);
            }            
        }
    }
}
