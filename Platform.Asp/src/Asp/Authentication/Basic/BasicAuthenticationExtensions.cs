/*
 * Registers a Basic authentication scheme. The three shorter AddBasic overloads fill in the
 * default scheme name or an empty options callback, or both, and pass on to the full overload. The
 * full overload registers the post-configure step for BasicAuthenticationOptions, binds
 * TAuthService as the credential service and adds the scheme with BasicAuthenticationHandler.
 */
using System;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Platform.Asp.Authentication.Basic
{
    public static class BasicAuthenticationExtensions
    {
        public static AuthenticationBuilder AddBasic<TAuthService>(this AuthenticationBuilder builder) where TAuthService : class, IBasicAuthenticationService
        {
            return builder.AddBasic<TAuthService>(BasicAuthenticationDefaults.AuthenticationScheme, _ => { });
        }

        public static AuthenticationBuilder AddBasic<TAuthService>(this AuthenticationBuilder builder, string authenticationScheme) where TAuthService : class, IBasicAuthenticationService
        {
            return builder.AddBasic<TAuthService>(authenticationScheme, _ => { });
        }

        public static AuthenticationBuilder AddBasic<TAuthService>(this AuthenticationBuilder builder, Action<BasicAuthenticationOptions> configureOptions) where TAuthService : class, IBasicAuthenticationService
        {
            return builder.AddBasic<TAuthService>(BasicAuthenticationDefaults.AuthenticationScheme, configureOptions);
        }

        public static AuthenticationBuilder AddBasic<TAuthService>(this AuthenticationBuilder builder, string authenticationScheme, Action<BasicAuthenticationOptions> configureOptions) where TAuthService : class, IBasicAuthenticationService
        {
            builder.Services.AddSingleton<IPostConfigureOptions<BasicAuthenticationOptions>, BasicAuthenticationPostConfigureOptions>();
            // Transient means a new TAuthService is created each time the service is resolved.
            // Calling AddBasic more than once adds more registrations, and a single resolved
            // IBasicAuthenticationService is the last one registered.
            builder.Services.AddTransient<IBasicAuthenticationService, TAuthService>();

            // The options system runs configureOptions for this scheme's named options before the
            // post-configure step registered above.
            return builder.AddScheme<BasicAuthenticationOptions, BasicAuthenticationHandler>(authenticationScheme, configureOptions);
        }
    }
}
