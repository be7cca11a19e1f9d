/*
 * Entry point that creates a PlatformBlazorHostBuilder around a default WebAssemblyHostBuilder,
 * passing the process's command-line arguments. The wrapper is then configured through
 * UseBlazorAsync before it is returned.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;

namespace Platform.Hosting;

public class PlatformBlazorApplication {

    /// <summary>
    /// NoInlining keeps the GetCallingAssembly fallback pointing at the real caller. The fallback
    /// is used when the entry assembly is null.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Task<IBlazorHostBuilder> CreateBuilderAsync() => CreateBuilderAsync(Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly(), CancellationToken.None);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Task<IBlazorHostBuilder> CreateBuilderAsync(CancellationToken cancellationToken) => CreateBuilderAsync(Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly(), cancellationToken);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static async Task<IBlazorHostBuilder> CreateBuilderAsync(Assembly mainAssembly, CancellationToken cancellationToken) {
        var builder = new PlatformBlazorHostBuilder(WebAssemblyHostBuilder.CreateDefault(System.Environment.GetCommandLineArgs()));
        await builder.UseBlazorAsync(mainAssembly ?? Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly(), cancellationToken);
        return builder;
    }
}
