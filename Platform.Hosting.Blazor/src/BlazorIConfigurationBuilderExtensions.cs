/*
 * Builds configuration sources for a WebAssembly host and places them at a chosen index instead of
 * the end. Insert reaches into the private lists of WebAssemblyHostConfiguration and keeps them
 * index-aligned. The two GetJsonStreamConfigurationSourceAsync overloads read a JSON file, either
 * over HTTP relative to the app's base address or from an assembly's embedded resources. Each
 * overload buffers the bytes into a MemoryStream-backed source, or returns null when nothing is
 * found.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.Extensions.Primitives;

namespace Platform.Hosting;

public static class BlazorIConfigurationBuilderExtensions {
    /// <summary>
    /// Under the usual rule that later providers win, position 0 gives the source the lowest
    /// priority. Builders that are not WebAssemblyHostConfiguration come back unchanged and the
    /// source is silently not added.
    /// </summary>
    public static IConfigurationBuilder Insert(this IConfigurationBuilder builder, int position, IConfigurationSource source) {
        if (builder is WebAssemblyHostConfiguration configuration) {
            var sources = (System.Collections.Generic.List<IConfigurationSource>)typeof(WebAssemblyHostConfiguration).GetField("_sources", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(configuration);
            var providers = (System.Collections.Generic.List<IConfigurationProvider>)typeof(WebAssemblyHostConfiguration).GetField("_providers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(configuration);
            var registrations = (System.Collections.Generic.List<IDisposable>)typeof(WebAssemblyHostConfiguration).GetField("_changeTokenRegistrations", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(configuration);
            Action RaiseChanged = configuration.GetType().GetMethod("RaiseChanged", BindingFlags.NonPublic | BindingFlags.Instance).CreateDelegate<Action>(configuration);
            // The source, its change registration and its provider all go in at the same index, so
            // the three private lists stay parallel. The provider is loaded before it is inserted,
            // so its values are visible as soon as it joins the list, and a reload of it raises
            // the configuration's own change event.
            sources.Insert(position, source);
            var provider = source.Build(configuration);
            provider.Load();
            registrations.Insert(position, ChangeToken.OnChange(() => provider.GetReloadToken(), RaiseChanged));
            providers.Insert(position, provider);
        }
        return builder;
    }

    public static async Task<JsonStreamConfigurationSource> GetJsonStreamConfigurationSourceAsync(this WebAssemblyHostBuilder builder, string name, CancellationToken cancellationToken) {
        // A relative name such as "appsettings.default.json" is resolved against the app's base
        // address.
        var httpClient = new System.Net.Http.HttpClient() { BaseAddress = new Uri(builder.HostEnvironment.BaseAddress) };
        using var response = await httpClient.GetAsync(name, cancellationToken);
        // A missing file or any other non-success status yields null rather than an exception, so
        // callers can fall back.
        if (!response.IsSuccessStatusCode) {
            return null;
        }
        byte[] bytes;
        // The body is copied into memory before the response is disposed, so the returned source
        // no longer depends on the HTTP response.
        using (var stream = await response.Content.ReadAsStreamAsync(cancellationToken)) {
            bytes = await stream.ReadAllBytesAsync(cancellationToken);
        }
        return new JsonStreamConfigurationSource {
            Stream = new MemoryStream(bytes)
        };
    }
    public static async Task<JsonStreamConfigurationSource> GetJsonStreamConfigurationSourceAsync(this WebAssemblyHostBuilder builder, Assembly assembly, string name, CancellationToken cancellationToken) {
        // Matching is by suffix, so a resource named "Shop.Client.appsettings.default.json"
        // matches "appsettings.default.json". When several match, the first listed wins.
        var fileInfo = new EmbeddedResourceFileProvider(assembly).GetDirectoryContents(string.Empty).FirstOrDefault(i => i.Name.EndsWith(name));
        if (fileInfo is null) {
            return null;
        }
        byte[] bytes;
        using (var stream = fileInfo.CreateReadStream()) {
            bytes = await stream.ReadAllBytesAsync(cancellationToken);
        }
        return new JsonStreamConfigurationSource {
            Stream = new MemoryStream(bytes)
        };
    }
}
