/*
 * Adds the Server-Sent Events middleware to the request pipeline. The first two overloads write
 * the listen path, server name and authentication flag into the options instance taken from the
 * service provider. They then hand that instance to the middleware. The last overload passes
 * nothing, leaving the middleware to its own dependencies.
 */
using System;
using System.Text.Json;
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Platform.Events;
using Platform.Memory;
using Platform.Logging;
using Platform.ServerSentEvents.Serialization;
using Platform.ServerSentEvents.Services;
using Platform.ServerSentEvents.Options;
using Platform.ServerSentEvents.Middleware;
using Platform.ServerSentEvents.Models;

namespace Platform.ServerSentEvents
{
	public static class IApplicationBuilderExtensions
	{
		public static IApplicationBuilder UseServerSentEventsServer(this IApplicationBuilder webApplication, string serverName, string path, bool requireAuthentication = true)
		{
			// IOptions<T>.Value returns one shared instance, so these assignments are also seen by
			// anything else that reads the same options.
			IOptions<ServerSentEventServerOptions> options = webApplication.ApplicationServices.GetService<IOptions<ServerSentEventServerOptions>>();
			options.Value.ListenPath = path;
			options.Value.ServerName = serverName;
			options.Value.RequireAuthentication = requireAuthentication;

			webApplication.UseMiddleware<HttpServerSentEvents>(options);
			return webApplication;
		}

		/// <summary>
		/// Behaves like the overload above, except that the server name is the machine name, so
		/// each host reports under its own name.
		/// </summary>
		public static IApplicationBuilder UseServerSentEventsServer(this IApplicationBuilder webApplication, string path, bool requireAuthentication = true)
		{
			IOptions<ServerSentEventServerOptions> options = webApplication.ApplicationServices.GetService<IOptions<ServerSentEventServerOptions>>();
			options.Value.ListenPath = path;
			options.Value.ServerName = Environment.MachineName;
			options.Value.RequireAuthentication = requireAuthentication;

			webApplication.UseMiddleware<HttpServerSentEvents>(options);
			return webApplication;
		}

		/// <summary>
		/// No settings are written here, so the middleware works with whatever its constructor
		/// receives from the container.
		/// </summary>
		public static IApplicationBuilder UseServerSentEventsServer(this IApplicationBuilder webApplication)
		{
			webApplication.UseMiddleware<HttpServerSentEvents>();
			return webApplication;
		}
	}
}
