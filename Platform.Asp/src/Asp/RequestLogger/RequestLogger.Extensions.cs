/*
 * Adds RequestLoggerMiddleware to the application pipeline.
 */
using Microsoft.AspNetCore.Builder;

namespace Platform.Asp.RequestLogger;

public static class RequestLoggerExtensions
{
    public static IApplicationBuilder UseRequestLogging(this IApplicationBuilder app) => app.UseMiddleware<RequestLoggerMiddleware>();
}
