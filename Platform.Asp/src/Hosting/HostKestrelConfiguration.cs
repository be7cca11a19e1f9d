using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData;
using Microsoft.OData.Edm;

namespace Platform.Hosting
{
	/// <summary>
	/// Extension methods for launching Host with Kestrel server.
	/// </summary>
	[Obsolete("Use ConfigureWebHostPlatform")]
	public static class HostKestrelConfiguration
	{
		/// <summary>
		/// Adding Kestrel server to configuration services
		/// </summary>
		public static void AddHostKestrel(this IServiceCollection services, IConfiguration configuration)
		{
			// Binds keys of the given configuration onto KestrelServerOptions when the options are
			// resolved, so Kestrel settings such as "Limits" must sit at its top level.
			services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(configuration);
		}
	}
}
