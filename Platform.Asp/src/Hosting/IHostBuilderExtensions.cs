/*
 * Sets up a generic host's web side in this order: static web assets in Development, then HttpSys
 * only when WebHost:WebServer names it and the process runs on Windows NT, otherwise Kestrel, then
 * routing services, then the caller's callback.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.StaticWebAssets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using static Platform.StringExtensions;
#nullable enable

namespace Platform.Hosting;

public static class IHostBuilderExtensions
{
    public static IHostBuilder ConfigureWebHostPlatform(this IHostBuilder builder, Action<IWebHostBuilder>? callback = null)
    {
        builder.ConfigureWebHost(webBuilder =>
        {
            webBuilder.ConfigureAppConfiguration((context, configurationBuilder) =>
            {
                if (context.HostingEnvironment.IsDevelopment())
                {
                    StaticWebAssetsLoader.UseStaticWebAssets(context.HostingEnvironment, context.Configuration);
                }
            });
            // The configuration is taken from the builder's Properties under the key
            // Configuration; without it, the server name defaults to Kestrel.
            var configuration = builder.Properties.TryGetValue("Configuration", out var configurationObject) ? (IConfiguration)configurationObject : null;

            var webServer = configuration?.GetValue<string>("WebHost:WebServer", "Kestrel") ?? "Kestrel";
            var isHttpSys = webServer.IsLike("HttpSys");
            var isWin32 = Environment.OSVersion.Platform == PlatformID.Win32NT;
            // HttpSys configured on a non-Windows platform falls back to Kestrel instead of
            // failing.
            if (isHttpSys && isWin32)
            {
                webBuilder.ConfigureWebHostPlatformHttpSys(configuration);
            }
            else
            {
                webBuilder.UseKestrel();
            }

            webBuilder.ConfigureServices((context, services) =>
            {
                services.AddRouting();
            });
            // The callback runs last, after the server and routing setup.
            if (callback != null)
            {
                callback(webBuilder);
            }
        });
        return builder;
    }
}
