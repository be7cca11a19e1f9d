/*
 * Registers the assembly containing this class as an MVC application part, so the controllers it
 * defines are discovered, and returns the builder for chaining.
 */
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;

namespace Platform.Asp.Extensions {
    public static class IMvcBuilderExtensions {
        public static IMvcBuilder AddLoggingApi(this IMvcBuilder builder) {
            builder.PartManager.ApplicationParts.Add(new AssemblyPart(typeof(IMvcBuilderExtensions).Assembly));
            return builder;
        }
    }
}
