/*
 * Holds one process-wide service provider in a static field and hands out loggers from it. The
 * first Initialize call wins and later calls are ignored, so a host-supplied provider must be set
 * before the parameterless fallback runs. Until some Initialize has run, every Create returns
 * null.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Platform.Modules.Implementation
{
    public class LoggingProvider
    {
        private static IServiceProvider _Provider = null;

        public static void Initialize(IServiceProvider provider)
        {
            if (_Provider == null)
            {
                _Provider = provider;
            }
        }

        public static void Initialize()
        {
            if (_Provider == null)
            {
                // The fallback registers only the logging services themselves, with no logging
                // providers added.
                _Provider = new ServiceCollection().AddLogging().BuildServiceProvider();
            }
        }

        public static ILogger<T> Create<T>()
        {
            return _Provider?.GetService<ILogger<T>>();
        }

        public static ILogger Create(string name)
        {
            return _Provider?.GetService<ILoggerFactory>().CreateLogger(name);
        }

        public static ILogger Create(Type type)
        {
            return _Provider?.GetService<ILoggerFactory>().CreateLogger(type);
        }
    }
}
