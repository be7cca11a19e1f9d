/*
 * A host builder for the browser that exposes the WebAssembly builder's configuration, root
 * components, services and environment, and builds an IBlazorHost.
 */
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Extensions.Hosting;

namespace Platform.Hosting;

using Microsoft.Extensions.DependencyInjection;

public interface IBlazorHostBuilder : IHostBuilder {

    WebAssemblyHostConfiguration Configuration { get; }

    RootComponentMappingCollection RootComponents { get; }

    IServiceCollection Services { get; }

    IWebAssemblyHostEnvironment HostEnvironment { get; }


    new IBlazorHost Build();

    /// <summary>
    /// Building through the plain IHostBuilder interface forwards to the typed Build, so both paths
    /// return the same kind of host.
    /// </summary>
    IHost IHostBuilder.Build() => Build();
}
