/*
 * Turns an HTTP client registration attribute on a class into an AddHttpClient statement for the
 * generated registration code. Schedule reads the first matching attribute, in whichever of its
 * three forms, and records the client class, the optional service type, the optional message
 * handler factory type and any ServiceAlias types. It files every entry under the non-generic
 * attribute name, which is the name ShouldRender checks. Render then emits the client call, the
 * optional handler setup and one transient factory registration per alias.
 */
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
            var attributeData = nodeSymbol.GetAllAttributes(AttributeNames)
                .FirstOrDefault();
            if (attributeData is null)
                return;

            var details = new Details()
            {
                InstanceType = nodeSymbol.ToFullName(),
                ServiceType = attributeData.GetAttributeGenericTypeArgument(0)?.ToFullName(),
                MessageHandlerFactoryType = attributeData.GetAttributeGenericTypeArgument(1)?.ToFullName(),
                ServiceAliasTypes = new EquatableArray<string>(RegistrationGeneratorServices.GetServiceAliasTypes(nodeSymbol).ToArray()),
            };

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
            // The IF/ELSE/ENDIF symbols decide where the statement ends. With no factory type, the
            // semicolon follows AddHttpClient<...>() directly; otherwise the chained
            // ConfigurePrimaryHttpMessageHandler call carries it. For example, ServiceType IApi,
            // InstanceType Api and factory F render AddHttpClient<IApi, Api>() with a handler
            // built by resolving F, casting it to IHttpMessageHandlerFactory and calling its
            // parameterless CreateHandler.
            return $$"""
                services.AddHttpClient<{{IF(details.ServiceType != null)}}{{details.ServiceType}}, {{ENDIF}}{{details.InstanceType}}>(){{IF(details.MessageHandlerFactoryType == null)}};{{ELSE}}
                    .ConfigurePrimaryHttpMessageHandler(s => ((global::System.Net.Http.IHttpMessageHandlerFactory)s.GetRequiredService<{{details.MessageHandlerFactoryType}}>()).CreateHandler());
                {{ENDIF}}{{details.ServiceAliasTypes.Select(a => Render("Transient", a, details)).Render()}}            
                """;
        }

        /// <summary>
        /// Each alias resolves the registered client (the service type, or the class without one)
        /// rather than building a new instance.
        /// </summary>
        private FormattableString Render(string lifetime, string alias, Details details)
        {
            return $"services.Add{lifetime}(s => ({alias})s.GetRequiredService<{details.ServiceType ?? details.InstanceType}>());";
        }

        /// <summary>
        /// Being a record struct, two scheduled entries with the same field values compare equal.
        /// </summary>
        public record struct Details
        {
            public string InstanceType;
            public string ServiceType;
            public string MessageHandlerFactoryType;
            public EquatableArray<string> ServiceAliasTypes;
        }
    }
}
