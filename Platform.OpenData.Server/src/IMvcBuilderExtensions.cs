namespace Platform.OpenData.Server;

using System;
using Microsoft.AspNetCore.OData;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Platform.OpenData.Server.Routing;

/// <summary>
/// Extension methods for <see cref="IMvcBuilder"/>
/// </summary>
public static class IMvcBuilderExtensions
{
    /// <summary>
    /// Configures the platform oData framework.
    /// </summary>
    /// <param name="builder"><see cref="IMvcBuilder"/> instance.</param>
    /// <param name="configure">Delegate to configure <see cref="ODataOptions"/> for the application.</param>
    public static IMvcBuilder AddPlatformOData(this IMvcBuilder builder, Action<ODataOptions> configure = null)
    {
        // A null configure delegate is replaced with an empty one before calling AddOData.
        builder.AddOData(configure ?? (_ => { }));

        // TryAddEnumerable keeps the provider from being registered twice when this is called more
        // than once.
        builder.Services.TryAddEnumerable(ServiceDescriptor.Transient<IApplicationModelProvider, PlatformODataRoutingApplicationModelProvider>());

        return builder;
    }
}
