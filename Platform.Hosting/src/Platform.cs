/*
 * Holds the built host statically; ServiceProvider is null until Host is set.
 */
using Microsoft.Extensions.Hosting;
using System;

namespace Platform.Hosting
{
    public class Platform
    {
        public static IHost Host { get; internal set; }
        public static IServiceProvider ServiceProvider => Host?.Services;
    }
}
