/*
 * Chooses the web server for a generic host before its web defaults apply, and copies an HttpSys
 * configuration section onto the HttpSys server options. ConfigureWebHost builds its own
 * configuration from the host's stored arguments and reads WebHost:WebServer, which defaults to
 * Kestrel. When that names HttpSys, it registers HttpSys with Configure applied to the HttpSys
 * section, and the caller's callback then runs on the same web builder. Configure binds the
 * section into nullable settings and overwrites only the options whose settings are present.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using System;
using Platform.Asp.Options;
using Microsoft.AspNetCore.Server.HttpSys;
using Microsoft.Extensions.Options;
using Platform.Extensions;
namespace Platform.Asp.Extensions
{
	public static class IHostBuilderExtensions
	{
		/// <summary>配置 Web 主机</summary>
		public static IHostBuilder ConfigureWebHost(this IHostBuilder builder, Action<IWebHostBuilder> callback)
		{
			// Arguments come from the builder's Properties under the key Arguments; when they are
			// absent or null an empty array is used, so configuration initialization still runs.
			var args = (builder.Properties.TryGetValue("Arguments", out var arguments) ? (string[])arguments : null) ?? new string[0];
			var builder_ = new ConfigurationBuilder();
			Platform.Hosting.Host.InitializeConfiguration(builder_, args);
			var config = builder_.Build();
			// The server name is read here, ahead of ConfigureWebHostDefaults, because the choice
			// is needed inside its callback below.
			var server = config.GetSection("WebHost")?["WebServer"] ?? "Kestrel";
			builder.ConfigureWebHostDefaults(webBuilder =>
			{
				if (server.IsLike("HttpSys"))
				{
					webBuilder.UseHttpSys(options => {
						options.Configure(config.GetSection("HttpSys"));
					});
				}
				// The callback runs after the server choice, so its settings land on top; a null
				// callback is skipped.
				callback?.Invoke(webBuilder);
			});
			return builder;
		}
		public static void Configure(this Microsoft.AspNetCore.Server.HttpSys.HttpSysOptions options, IConfiguration configuration)
		{
			var option = new Platform.Asp.Options.HttpSysOptions();
			configuration.Bind(option);
			if (option.MaxAccepts.HasValue) options.MaxAccepts = option.MaxAccepts.Value;
			if (option.MaxConnections.HasValue) options.MaxConnections = option.MaxConnections.Value;
			if (option.MaxRequestBodySize.HasValue) options.MaxRequestBodySize = option.MaxRequestBodySize.Value;
			if (option.RequestQueueLimit.HasValue) options.RequestQueueLimit = option.RequestQueueLimit.Value;
			if (option.RequestQueueMode.HasValue) options.RequestQueueMode = option.RequestQueueMode.Value;
			if (option.ThrowWriteExceptions.HasValue) options.ThrowWriteExceptions = option.ThrowWriteExceptions.Value;
			if (option.ThrowWriteExceptions.HasValue) options.ThrowWriteExceptions = option.ThrowWriteExceptions.Value;
			if (option.RequestQueueName != null) options.RequestQueueName = option.RequestQueueName;
			// A configured prefix list replaces the server's prefixes rather than adding to them.
			if (option.UrlPrefixes != null)
			{
				options.UrlPrefixes.Clear();
				foreach (var value in option.UrlPrefixes)
				{
					options.UrlPrefixes.Add(value);
				}
			}
			if (option.MinSendBytesPerSecond.HasValue) options.Timeouts.MinSendBytesPerSecond = option.MinSendBytesPerSecond.Value;
			if (option.TimeoutDrainEntityBody != null) options.Timeouts.DrainEntityBody = option.TimeoutDrainEntityBody.ToTimeSpan(options.Timeouts.DrainEntityBody).Value;
			if (option.TimeoutEntityBody != null) options.Timeouts.EntityBody = option.TimeoutEntityBody.ToTimeSpan(options.Timeouts.EntityBody).Value;
			if (option.TimeoutHeaderWait != null) options.Timeouts.HeaderWait = option.TimeoutHeaderWait.ToTimeSpan(options.Timeouts.HeaderWait).Value;
			if (option.TimeoutIdleConnection != null) options.Timeouts.IdleConnection = option.TimeoutIdleConnection.ToTimeSpan(options.Timeouts.IdleConnection).Value;
			if (option.TimeoutRequestQueue != null) options.Timeouts.RequestQueue = option.TimeoutRequestQueue.ToTimeSpan(options.Timeouts.RequestQueue).Value;
		}
	}
}
