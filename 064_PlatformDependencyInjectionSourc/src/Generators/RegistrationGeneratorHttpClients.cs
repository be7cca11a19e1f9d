using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CodegenCS;
using Microsoft.CodeAnalysis;
using Platform.DependencyInjection.SourceGenerators.Models;
using static CodegenCS.Symbols;

namespace Platform.DependencyInjection.SourceGenerators.Generators
{
    /// <summary>
    /// Schedules one typed HTTP client registration per class carrying any HttpClientRegistration
    /// attribute form, and renders it with its aliases.
    /// </summary>
    internal class RegistrationGeneratorHttpClients
        : RegistrationGeneratorBase
    {
        private const string HttpClientRegistrationAttributeName = "Platform.DependencyInjection.HttpClientRegistrationAttribute";
        private const string HttpClientRegistrationOfTAttributeName = "Platform.DependencyInjection.HttpClientRegistrationAttribute`1";
        private const string HttpClientRegistrationOfTOfUAttributeName = "Platform.DependencyInjection.HttpClientRegistrationAttribute`2";
        private const string ServiceAliasAttributeName = "Platform.DependencyInjection.ServiceAliasAttribute`1";

        public string[] AttributeNames => new[]
        {
            HttpClientRegistrationAttributeName,
            HttpClientRegistrationOfTAttributeName,
            HttpClientRegistrationOfTOfUAttributeName
        };

        public override void Schedule(List<RegistrationGenerator.ServiceDetails> services, INamedTypeSymbol nodeSymbol)
        {
            // Only the first matching attribute is used, so a class marked twice gets a single
            // registration.
            var attributeData = nodeSymbol.GetAllAttributes(AttributeNames)
                .FirstOrDefault();
            if (attributeData is null)
                return;

            // Generic type arguments are read from the attribute syntax, so an attribute without
            // syntax schedules nothing.
            var attributeSyntax = attributeData.GetSyntax();
            if (attributeSyntax is null)
                return;
            
            var details = new Details()
            {
                InstanceType = nodeSymbol.ToString(),
                ServiceType = attributeSyntax.GetAttributeGenericTypeArgument(0),
                MessageHandlerFactoryType = attributeSyntax.GetAttributeGenericTypeArgument(1),
                ServiceAliasTypes = new EquatableArray<string>(nodeSymbol.GetAllAttributes(ServiceAliasAttributeName)
                    .Select(a =>
                    {
                        var syntax = a.GetSyntax();
                        if (syntax is null)
                            return null;

                        return syntax.GetAttributeGenericTypeArgument(0);
                    })
                    .Where(a => a is not null)
                    .Cast<string>()
                    .Distinct()
                    .ToArray()),
            };

            // All three attribute forms are stored under the non-generic name, which is the only
            // name ShouldRender checks.
            services.Add(new RegistrationGenerator.ServiceDetails(HttpClientRegistrationAttributeName, details));
        }

        public override bool ShouldRender(RegistrationGenerator.ServiceDetails service)
        {
            return service.AttributeName.IsMatch(
                HttpClientRegistrationAttributeName
            );
        }

        public override FormattableString Render(RegistrationGenerator.ServiceDetails service)
        {
            var details = service.HttpClientRegistration;
            return $$"""
                services.AddHttpClient<{{details.InstanceType}}{{IF(details.ServiceType != null)}}, {{details.ServiceType}}{{ENDIF}}>(){{IF(details.MessageHandlerFactoryType == null)}};{{ELSE}}
                    .ConfigurePrimaryHttpMessageHandler(s => ((IHttpMessageHandlerFactory)s.GetRequiredService<{{details.MessageHandlerFactoryType}}>()).CreateHandler());
                {{ENDIF}}{{details.ServiceAliasTypes.Select(a => Render("Transient", a, details)).Render()}}            
                """;
        }

        /// <summary>
        /// Each alias resolves the registered client rather than building a new instance, so alias
        /// and client yield the same resolved object.
        /// </summary>
        private FormattableString Render(string lifetime, string alias, Details details)
        {
            // A name containing '<' takes the typeof form, which can express open generic types
            // that a generic method argument cannot.
            if (details.InstanceType.Contains('<'))
                return $"services.Add{lifetime}( typeof({alias}), s => s.GetService( typeof({details.ServiceType}) ) );";

            return $"services.Add{lifetime}(s => ({alias})s.GetService<{details.InstanceType}>());";
        }

        public record struct Details
        {
            public string InstanceType;
            public string ServiceType;
            public string MessageHandlerFactoryType;
            public EquatableArray<string> ServiceAliasTypes;
        }
    }
}
