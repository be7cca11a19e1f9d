/*
 * Checks Basic options after all configuration has run and throws InvalidOperationException when
 * Realm is null or empty, because the challenge header embeds it.
 */
using Microsoft.Extensions.Options;
using System;

namespace Platform.Asp.Authentication.Basic
{
    public class BasicAuthenticationPostConfigureOptions : IPostConfigureOptions<BasicAuthenticationOptions>
    {
        public void PostConfigure (string name, BasicAuthenticationOptions options)
        {
            if (string.IsNullOrEmpty (options.Realm)) {
                throw new InvalidOperationException ("Realm must be provided in options");
            }
        }
    }
}
