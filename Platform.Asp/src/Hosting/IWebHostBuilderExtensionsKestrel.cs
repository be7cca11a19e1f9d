/*
 * Extends a web host builder to run Kestrel configured from the "Kestrel" section, with host
 * filtering and, when enabled, forwarded-header handling. Both middlewares enter the pipeline
 * through startup filters. These run ahead of the application's own Configure, so the middlewares
 * see requests before anything the app adds.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.HostFiltering;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System;

namespace Platform.Hosting
{
	public static class IWebHostBuilderExtensionsKestrel
	{
		#region Public-Static-Methods

		public static IWebHostBuilder UseKestrel (this IWebHostBuilder builder)
		{
			return builder.UseKestrel ((context, options) => options.Configure (context.Configuration.GetSection ("Kestrel")))
				.ConfigureServices ((context, services) =>
				{
					#region Host-Filtering

					services.PostConfigure<HostFilteringOptions> (options =>
					{
						// Allowed hosts set elsewhere take precedence; otherwise "a;;b" becomes
						// ["a", "b"], and a missing or empty value becomes "*", which admits any
						// host.
						if (options.AllowedHosts == null || options.AllowedHosts.Count == 0) {
							// "AllowedHosts": "localhost;127.0.0.1;[::1]"
							var hosts = context.Configuration["Kestrel:AllowedHosts"]?.Split (new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

							// Fall back to "*" to disable.
							options.AllowedHosts = hosts?.Length > 0 ? hosts : new[] { "*" };
						}
					});

					// Lets host-filtering options reload when the configuration changes.
					services.AddSingleton<IOptionsChangeTokenSource<HostFilteringOptions>> (new ConfigurationChangeTokenSource<HostFilteringOptions> (context.Configuration));
					services.AddTransient<IStartupFilter, HostFilteringStartupFilter> ();

					#endregion

					#region Port-Forwarding

					// Only the text "true", in any letter case, turns this block on.
					if (string.Equals ("true", context.Configuration["Kestrel:ForwardedHeaders_Enabled"], StringComparison.OrdinalIgnoreCase)) {
						services.Configure<ForwardedHeadersOptions> (options =>
						{
							options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
							// Clearing the defaults, which trust only loopback, makes the
							// middleware honour forwarded headers from any sender address.
							options.KnownNetworks.Clear ();
							options.KnownProxies.Clear ();
						});

						services.AddTransient<IStartupFilter, ForwardedHeadersStartupFilter> ();
					}

					#endregion
				});
		}

		#endregion

		#region Helper-Classes

		private class ForwardedHeadersStartupFilter : IStartupFilter
		{
			/// <summary>
			/// Adds the middleware first, then runs the rest of the configuration.
			/// </summary>
			public Action<IApplicationBuilder> Configure (Action<IApplicationBuilder> next)
			{
				return app =>
				{
					app.UseForwardedHeaders ();
					next (app);
				};
			}
		}

		private class HostFilteringStartupFilter : IStartupFilter
		{
			/// <summary>
			/// Adds host filtering first, so requests with disallowed Host headers are rejected
			/// before the rest of the pipeline.
			/// </summary>
			public Action<IApplicationBuilder> Configure (Action<IApplicationBuilder> next)
			{
				return app =>
				{
					app.UseHostFiltering ();
					next (app);
				};
			}
		}

		#endregion
	}
}
