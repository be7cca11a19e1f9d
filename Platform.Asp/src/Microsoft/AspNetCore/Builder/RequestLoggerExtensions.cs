/*
 * Adds RequestLoggerMiddleware to the request pipeline at the point of the call and returns the
 * builder for chaining.
 */
using Microsoft.AspNetCore.Builder;
using Platform.Asp.RequestLogger;

namespace Microsoft.AspNetCore.Builder {
    public static class RequestLoggerExtensions {
        public static IApplicationBuilder UseRequestLogging(this IApplicationBuilder app) {
            return app.UseMiddleware<RequestLoggerMiddleware>();
        }
    }
}
