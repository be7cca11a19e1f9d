/*
 * Registers this library's own assembly as an MVC application part, so MVC discovers any
 * controllers defined in it.
 */
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;
#nullable enable

namespace Platform.Asp;

public static class IMvcBuilderExtensions
{
    public static IMvcBuilder AddLoggingApi(this IMvcBuilder builder)
    {
        builder.PartManager.ApplicationParts.Add(new AssemblyPart(typeof(IMvcBuilderExtensions).Assembly));
        return builder;
    }
}
