using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;

namespace Platform.Variables.Factories
{
    /// <summary>
    /// Registered as a singleton, so the held provider is the one it was built from.
    /// </summary>
    [Singleton(typeof(ITokenParserFactory))]
    internal class TokenParserFactory : ITokenParserFactory
    {

        private readonly IServiceProvider ServiceProvider;

        public TokenParserFactory (IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
        }

        /// <summary>
        /// Resolution is lazy: each type is resolved from the provider only as the sequence is
        /// enumerated.
        /// </summary>
        public IEnumerable<ITokenParserService> Create (params Type[] types)
        {
            foreach (var type in types)
            {
                // The parsers are registered under ITokenParserService only, so the one of the
                // given type is picked from those; an unregistered type throws.
                yield return ServiceProvider.GetServices<ITokenParserService>().First(s => s.GetType() == type);
            }
        }
    }
}
