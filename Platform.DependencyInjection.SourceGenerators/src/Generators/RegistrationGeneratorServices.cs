/*
 * Turns a Singleton, Scoped or Transient attribute on a class into service collection
 * registrations. Schedule takes the first such attribute found, gathers the alias types named by
 * it and by any ServiceAlias attributes, and removes duplicates. It records them with the lifetime
 * attribute's name under the fixed key "RegistrationGeneratorServices", which ShouldRender checks.
 * Render derives the lifetime from that name and picks the output shape from whether the class
 * name contains '<' and how many aliases there are. GetServiceAliasTypes is also called by the
 * HTTP client generator, so a change there affects both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CodegenCS;
using Microsoft.CodeAnalysis;
using Platform.DependencyInjection.SourceGenerators.Models;

namespace Platform.DependencyInjection.SourceGenerators.Generators
{
    internal class RegistrationGeneratorServices
        : RegistrationGeneratorBase
    {
        private const string SingletonAttributeName = "Platform.DependencyInjection.SingletonAttribute";
        private const string SingletonOfTAttributeName = "Platform.DependencyInjection.SingletonAttribute`1";
        private const string ScopedAttributeName = "Platform.DependencyInjection.ScopedAttribute";
        private const string ScopedOfTAttributeName = "Platform.DependencyInjection.ScopedAttribute`1";
        private const string TransientAttributeName = "Platform.DependencyInjection.TransientAttribute";
        private const string TransientOfTAttributeName = "Platform.DependencyInjection.TransientAttribute`1";
        private const string ServiceAliasAttributeName = "Platform.DependencyInjection.ServiceAliasAttribute";
        private const string ServiceAliasOfTAttributeName = "Platform.DependencyInjection.ServiceAliasAttribute`1";

        public string[] AttributeNames => new[]
        {
            SingletonAttributeName,
            SingletonOfTAttributeName,
            ScopedAttributeName,
            ScopedOfTAttributeName,
            TransientAttributeName,
            TransientOfTAttributeName
        };

        public override void Schedule(List<RegistrationGenerator.ServiceDetails> services, INamedTypeSymbol nodeSymbol)
        {
            var attributeData = nodeSymbol.GetAllAttributes(AttributeNames)
                .FirstOrDefault();
            if (attributeData is null)
                return;
            
            // Alias order is the attribute's "type" argument, then its generic argument, then
            // ServiceAlias entries. Types are read from the symbols, so attributes inherited from
            // another assembly count too.
            var serviceAliasTypes = new List<string>();
            var attributeType = CloseAlias(attributeData.GetAttributeValue<INamedTypeSymbol>("type"), nodeSymbol);
            if (attributeType != null)
                serviceAliasTypes.Add(attributeType);
            var attributeGenericTypeArgument = attributeData.GetAttributeGenericTypeArgument(0)?.ToFullName();
            if (attributeGenericTypeArgument != null)
                serviceAliasTypes.Add(attributeGenericTypeArgument);
            serviceAliasTypes.AddRange(GetServiceAliasTypes(nodeSymbol));
            // Duplicates are dropped because the alias count picks the output. For example,
            // [Singleton(typeof(IFoo))] plus [ServiceAlias<IFoo>] leave one alias and give
            // AddSingleton<IFoo, Foo>() instead of three statements.
            serviceAliasTypes = serviceAliasTypes.Distinct().ToList();
            
            var details = new Details()
            {
                AttributeName = attributeData.AttributeClass.Name,
                InstanceType = nodeSymbol.ToFullName(),
                ServiceType = nodeSymbol.ToGenericTypeOfDefinitionString(),
                ServiceAliasTypes = new EquatableArray<string>(serviceAliasTypes.ToArray()),
            };

            services.Add(new RegistrationGenerator.ServiceDetails("RegistrationGeneratorServices", details));
        }

        /// <summary>
        /// Types named by ServiceAlias and ServiceAlias&lt;T&gt; on the class and its bases.
        /// </summary>
        internal static IEnumerable<string> GetServiceAliasTypes(INamedTypeSymbol nodeSymbol)
        {
            return nodeSymbol.GetAllAttributes(ServiceAliasAttributeName, ServiceAliasOfTAttributeName)
                .Select(a => a.AttributeClass?.TypeArguments.Any() ?? false
                    ? a.GetAttributeGenericTypeArgument(0)?.ToFullName()
                    // Non-generic ServiceAlias carries its type as a "type" argument.
                    : CloseAlias(a.GetAttributeValue<INamedTypeSymbol>("type"), nodeSymbol))
                .Where(a => a is not null)
                .Cast<string>()
                .Distinct();
        }

        /// <summary>
        /// An open generic alias (typeof(IX&lt;&gt;)) inherited by a closed class names the IX&lt;...&gt; that class
        /// implements.
        /// </summary>
        private static string? CloseAlias(INamedTypeSymbol? alias, INamedTypeSymbol nodeSymbol)
        {
            // Only an open alias on a non-generic class is closed; a generic class keeps the open
            // form, which Render places inside typeof.
            if (alias is { IsUnboundGenericType: true } && !nodeSymbol.IsGenericType)
            {
                // This matches by original definition and takes the first hit: for class Repo :
                // IRepo<User>, typeof(IRepo<>) becomes IRepo<User>. If the class implements no
                // such interface, the alias falls through to the open form.
                var closed = nodeSymbol.AllInterfaces.FirstOrDefault(i => SymbolEqualityComparer.Default.Equals(i.OriginalDefinition, alias.OriginalDefinition));
                if (closed is not null)
                    return closed.ToFullName();
            }
            return alias.ToGenericTypeOfDefinitionString();
        }

        public override bool ShouldRender(RegistrationGenerator.ServiceDetails service)
        {
            return service.AttributeName == "RegistrationGeneratorServices";
        }

        public override FormattableString Render(RegistrationGenerator.ServiceDetails service)
        {
            return Render(service.ServiceRegistration);
        }

        private FormattableString Render(Details details)
        {
            // For "ScopedAttribute" this gives "Scoped", which is spliced into the Add method
            // name.
            var lifetime = details.AttributeName.Replace("Attribute", "");
            // A '<' in the class name marks a generic class, whose open type can only be
            // registered through typeof arguments.
            if (details.InstanceType.Contains('<'))
            {
                if (details.ServiceAliasTypes.Count == 0)
                    return $"services.Add{lifetime}( typeof({details.ServiceType}) );";
                if (details.ServiceAliasTypes.Count == 1)
                    return $"services.Add{lifetime}( typeof({details.ServiceAliasTypes.First()}), typeof({details.ServiceType}) );";
                
                // With two or more aliases the class registers as itself, and each alias is
                // registered to the open class too: a factory cannot serve an open generic.
                return $$"""
                    services.Add{{lifetime}}( typeof({{details.ServiceType}}) );
                    {{details.ServiceAliasTypes.Select(a => Render(lifetime, a, details)).Render()}}
                    """;
            }
            
            if (details.ServiceAliasTypes.Count == 0)
                return $"services.Add{lifetime}<{details.ServiceType}>();";
            // With exactly one alias, the class registers only under that alias, not as itself.
            if (details.ServiceAliasTypes.Count == 1)
                return $"services.Add{lifetime}<{details.ServiceAliasTypes.First()}, {details.ServiceType}>();";
            
            return $$"""
                services.Add{{lifetime}}<{{details.ServiceType}}>();
                {{details.ServiceAliasTypes.Select(a => Render(lifetime, a, details)).Render()}}
                """;
        }

        /// <summary>
        /// For a generic class, each alias maps straight to the open class. Otherwise the factory
        /// resolves the class's own registration, so aliases of a Singleton or Scoped class get the
        /// same instance as the class itself.
        /// </summary>
        private FormattableString Render(string lifetime, string alias, Details details)
        {
            if (details.InstanceType.Contains('<'))
                return $"services.Add{lifetime}( typeof({alias}), typeof({details.ServiceType}) );";

            return $"services.Add{lifetime}(s => ({alias})s.GetService<{details.ServiceType}>());";
        }

        public record struct Details
        {
            /// <summary>
            /// This holds the attribute class name, not the lifetime; Render strips "Attribute"
            /// from it.
            /// </summary>
            public string AttributeName;
            public string InstanceType;
            public string ServiceType;
            public EquatableArray<string> ServiceAliasTypes;
        }
    }
}
