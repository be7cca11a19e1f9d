/*
 * Generates, for each partial class that carries the GenerateService attribute, a partial
 * declaration with one lazily resolved property for each attribute instance that has both a name
 * and a type. Initialize sets up the incremental pipeline: GetClassDetails turns each matched
 * class into a ServiceProviderClassDetails value, duplicates are dropped, and Execute renders each
 * value into one source file through GenerateCode and RenderServiceProperty. Both detail structs
 * compare by value, so the pipeline and Distinct can recognize repeated or unchanged input.
 * Generated getters resolve services through a property named ServiceProvider, which
 * GetClassDetails adds when no declared service has an IServiceProvider type.
 */
using CodegenCS;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using Platform.DependencyInjection.SourceGenerators.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace Platform.DependencyInjection.SourceGenerators.Generators;

[Generator]
public class ServiceProviderGenerator: IIncrementalGenerator
{
    /// <summary>
    /// The same metadata name drives the pipeline filter and picks out the attribute instances on
    /// the class, where it is compared with the attribute class's display string.
    /// </summary>
    private const string GenerateServiceAttributeName = "Platform.DependencyInjection.GenerateServiceAttribute";

    public void Initialize( IncrementalGeneratorInitializationContext context )
    {
        // GetClassDetails reads every GenerateService attribute on the symbol, not only the one
        // that matched, so repeated matches for one class yield equal values; Collect then
        // Distinct reduces them to one value per class.
        var services = context
            .SyntaxProvider
            .ForAttributeWithMetadataName(GenerateServiceAttributeName, 
                SyntaxExtensions.IsPartialClass, 
                GetClassDetails)
            .Collect()
            .SelectMany((o, _) =>
                o.Distinct()
            );

        // Each distinct class value produces exactly one generated file.
        context.RegisterSourceOutput(services, Execute);
    }

    /// <summary>
    /// Builds the value-equatable description of one class: its name, namespace, definition text,
    /// static flag and the list of services to render, including a fallback ServiceProvider entry.
    /// </summary>
    private static ServiceProviderClassDetails GetClassDetails(GeneratorAttributeSyntaxContext context, CancellationToken cancellationToken)
    {
        var node = (BaseTypeDeclarationSyntax)context.TargetNode;
        var containingClass = (INamedTypeSymbol)context.TargetSymbol;
        var semanticModel = context.SemanticModel;
        
        var containingClassName = containingClass.Name;
        var ns = node.GetNamespace();

        var services = new List<ServiceDetails>();
        foreach (var init in 
            containingClass
            .GetAttributes()
            .Where( a =>
                a.AttributeClass?.ToString() == GenerateServiceAttributeName ) )
        {
            // Arguments are read by name or by constructor position 0 to 3; a missing scope
            // becomes "private" and a missing isOptional becomes false.
            var name = init.GetAttributeValue<string>("name", 0, "");
            var serviceType = init.GetAttributeValue<ITypeSymbol?>("serviceType", 1, null);
            var scope = init.GetAttributeValue<string>("scope", 2, "private");
            var isOptional = init.GetAttributeValue<bool>("isOptional", 3, false);
            
            // An instance without a name or type is skipped silently, and no diagnostic is
            // reported.
            if (string.IsNullOrEmpty(name) || serviceType is null)
                continue;

            List<string> modifierList = new List<string>();
            // Example: in a static class, scope "private" gives "static private", while scope
            // "public static" stays "public static"; an empty scope in a non-static class gives
            // "", leaving the default private access.
            if( containingClass.IsStatic && !scope.Contains("static") )
            {
                modifierList.Add("static");
            }
            if (!string.IsNullOrEmpty(scope) )
            {
                modifierList.Add(scope);
            }

            // The type is stored as the symbol's display string, and IsRequired is the inverse of
            // isOptional.
            services.Add(new ServiceDetails(
                name,
                serviceType.ToString(),
                string.Join(" ", modifierList),
                !isOptional
                ));
        }

        // Matching is by suffix on the type string, so "System.IServiceProvider" also counts. The
        // fallback is optional, is named ServiceProvider because every generated getter calls that
        // name, and has scope "static" or "", which means private.
        if( !services.Any( s => s.Type.EndsWith("IServiceProvider") ) )
            services.Add(
                new ServiceDetails(
                    "ServiceProvider", 
                    "IServiceProvider",
                    containingClass.IsStatic ? "static" : "",
                    false
                )
            );

        // Definition is the display name without the namespace and its dot; for example,
        // "A.B.Outer.Inner<T>" in namespace "A.B" gives "Outer.Inner<T>".
        return new ServiceProviderClassDetails(
            containingClassName,
            ns,
            containingClass.ToString().Substring(ns.Length + 1),
            containingClass.IsStatic,
            services
            );
    }

    /// <summary>
    /// Emits a file-scoped namespace and a partial class named by Definition, with the service
    /// members in list order, separated only when an item spans several lines.
    /// </summary>
    private static FormattableString GenerateCode(ServiceProviderClassDetails item) => $$"""
                namespace {{item.Namespace}};

                partial class {{item.Definition}}
                {
                    {{ item.Services.Select(s => RenderServiceProperty(item, s)).Render(new RenderEnumerableOptions { BetweenItemsBehavior = ItemsSeparatorBehavior.AppendSeparatorIfMultipleLines }) }}
                }
                """;
    /// <summary>
    /// Returns the keyword followed by a space so it can be prefixed directly to a declaration; any
    /// value not listed yields "".
    /// </summary>
    private static string GetAccessibility(Accessibility accessibility)
    {
        switch (accessibility)
        {
            case Accessibility.Public:
                return "public ";
            case Accessibility.Private:
                return "private ";
            case Accessibility.Internal:
                return "internal ";
            case Accessibility.Protected:
                return "protected ";
            case Accessibility.ProtectedAndInternal:
                return "protected internal ";
            case Accessibility.NotApplicable:
            case Accessibility.ProtectedOrInternal:
                return "";
        }

        return "";
    }
    
    /// <summary>
    /// Chooses one of three shapes by the type's suffix: a direct provider property, a logger
    /// created from ILoggerFactory, or a plain service lookup.
    /// </summary>
    private static FormattableString RenderServiceProperty(ServiceProviderClassDetails item, ServiceDetails service)
    {
        // The provider property returns the host's provider on every access, with no backing field
        // or caching.
        if( service.Type.EndsWith("IServiceProvider") )
            return $$"""
                {{service.Scope }} {{service.Type}} {{service.Name}}
                    => Platform.ServiceHost.ServiceProvider;
                """;
        
        // The backing field is always private and keeps static when the property is static, so a
        // static getter can reach it.
        string scope = 
            service.Scope.Contains("static") 
            ? "private static" 
            : "private";

        // Loggers are resolved through ILoggerFactory rather than by their own type; the ?. makes
        // a missing optional factory produce a null logger.
        if (service.Type.EndsWith("ILogger") )
        {
            // A static class has no instance to call GetType on, so the declaring type is named
            // with typeof.
            string loggerType = item.IsStatic ? $"typeof({item.Definition})" : "GetType()";
            if( !item.IsStatic && service.Scope.Contains("private") )
            {
                // A private logger's category combines the runtime type with the declaring type.
                // For example, a subclass Derived of A.B.Foo logs as
                // "Full.Name.Of.Derived(A.B.Foo)". Otherwise the category is GetType(), or the
                // declaring type in a static class.
                loggerType = $"$\"{{GetType().FullName}}({item.Namespace}.{item.Definition})\"";
            }
            // The getter caches the first non-null result; a null result from an optional lookup
            // is retried on the next access. Symbols.IF emits "Required" only when IsRequired is
            // set, which selects GetRequiredService over GetService.
            return $$"""
                {{service.Scope }} {{service.Type}} {{service.Name}}
                {
                    get 
                    {
                        if (_{{service.Name}} == null)
                            _{{service.Name}} = ServiceProvider.Get{{Symbols.IF(service.IsRequired)}}Required{{Symbols.ENDIF}}Service<ILoggerFactory>()?.CreateLogger({{loggerType}});
                        return _{{service.Name}};
                    }
                }
                {{scope}} {{service.Type}} _{{service.Name}};
                """;

        }

        // General case: the same lazy caching pattern, resolving the service by its own type.
        return $$"""
                {{service.Scope }} {{service.Type}} {{service.Name}}
                {
                    get 
                    {
                        if (_{{service.Name}} == null)
                            _{{service.Name}} = ServiceProvider.Get{{Symbols.IF(service.IsRequired)}}Required{{Symbols.ENDIF}}Service<{{service.Type}}>();
                        return _{{service.Name}};
                    }
                }
                {{scope}} {{service.Type}} _{{service.Name}};
                """;

    }
    
    /// <summary>
    /// Renders one class into a UTF-8 source text and adds it to the compilation.
    /// </summary>
    private static void Execute(SourceProductionContext context, ServiceProviderClassDetails item)
    {
        // Stops before any rendering when the build is cancelled.
        context.CancellationToken.ThrowIfCancellationRequested();

        var codegen = new CodegenTextWriter();
        try
        {
            codegen.Write(GenerateCode(item));
            // The hint name is built from the namespace and the full class definition, with generic
            // brackets replaced, so classes of the same simple name get distinct hint names.
            context.AddSource($"{item.Namespace}.{item.Definition.Replace('<', '{').Replace('>', '}')}.ApplicationServices.g.cs", SourceText.From(codegen.GetContents(), Encoding.UTF8));
        }
        finally
        {
            // The writer is disposed even when rendering or AddSource throws.
            codegen?.Dispose();
        }
    }

    /// <summary>
    /// Pipeline value for one class; every field takes part in equality, so the generator reruns
    /// Execute only when something in the rendered output can differ.
    /// </summary>
    private readonly struct ServiceProviderClassDetails: IEquatable<ServiceProviderClassDetails>
    {
        public readonly string Name;
        public readonly string Namespace;
        public readonly string Definition;
        public readonly bool IsStatic;
        /// <summary>
        /// The constructor does not set these two fields, so they keep false, but they still take
        /// part in equality, hashing and ToString.
        /// </summary>
        public readonly bool IncludePrivateLogger = false;
        public readonly bool IncludeProtectedLogger = false;
        public readonly EquatableArray<ServiceDetails> Services;

        public ServiceProviderClassDetails(string name, string @namespace, string definition, bool isStatic, List<ServiceDetails> services)
        {
            this.Name = name;
            this.Namespace = @namespace;
            this.Definition = definition;
            this.IsStatic = isStatic;
            // The list is copied into an EquatableArray, so two values compare by their service
            // contents and not by list reference.
            Services = new EquatableArray<ServiceDetails>(services.ToArray());
        }

        /// <summary>
        /// Produces record-style text such as "ServiceProviderClassDetails { Name = Foo, Namespace
        /// = A.B, ... }".
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("ServiceProviderClassDetails");
            stringBuilder.Append(" { ");
            if (this.PrintMembers(stringBuilder))
                stringBuilder.Append(' ');
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Name = ");
            builder.Append((object) this.Name);
            builder.Append(", Namespace = ");
            builder.Append((object) this.Namespace);
            builder.Append(", Definition = ");
            builder.Append((object) this.Definition);
            builder.Append(", IsStatic = ");
            builder.Append(this.IsStatic.ToString());
            builder.Append(", IncludePrivateLogger = ");
            builder.Append(this.IncludePrivateLogger.ToString());
            builder.Append(", IncludeProtectedLogger = ");
            builder.Append(this.IncludeProtectedLogger.ToString());
            builder.Append(", Services = ");
            builder.Append(this.Services.ToString());
            return true;
        }

        public static bool operator !=(ServiceProviderClassDetails left, ServiceProviderClassDetails right)
            => !(left == right);

        public static bool operator ==(ServiceProviderClassDetails left, ServiceProviderClassDetails right)
            => left.Equals(right);

        /// <summary>
        /// Folds each field's hash in with the multiplier -1521134295, over the same fields that
        /// Equals compares, so equal values hash equally.
        /// </summary>
        public override int GetHashCode()
            => (((((EqualityComparer<string>.Default.GetHashCode(this.Name) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.Namespace)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.Definition)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.IsStatic)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.IncludePrivateLogger)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.IncludeProtectedLogger)) * -1521134295 + EqualityComparer<EquatableArray<ServiceDetails>>.Default.GetHashCode(this.Services);

        public override bool Equals(object? obj)
            => obj is ServiceProviderClassDetails equatable && this.Equals(equatable);

        /// <summary>
        /// Compares all seven fields, including the service array.
        /// </summary>
        public bool Equals(ServiceProviderClassDetails other)
            => EqualityComparer<string>.Default.Equals(this.Name, other.Name) && EqualityComparer<string>.Default.Equals(this.Namespace, other.Namespace) && EqualityComparer<string>.Default.Equals(this.Definition, other.Definition) && EqualityComparer<bool>.Default.Equals(this.IsStatic, other.IsStatic) && EqualityComparer<bool>.Default.Equals(this.IncludePrivateLogger, other.IncludePrivateLogger) && EqualityComparer<bool>.Default.Equals(this.IncludeProtectedLogger, other.IncludeProtectedLogger) && EqualityComparer<EquatableArray<ServiceDetails>>.Default.Equals(this.Services, other.Services);
    }

    /// <summary>
    /// Describes one generated property; Scope holds the full modifier string, such as "static
    /// private", and is also checked for "static" and "private" during rendering.
    /// </summary>
    private readonly struct ServiceDetails(string name, string type, string scope, bool isRequired)
        : IEquatable<ServiceDetails>
    {
        public readonly string Name = name;
        public readonly string Type = type;
        public readonly string Scope = scope;
        public readonly bool IsRequired = isRequired;
        
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("ServiceDetails");
            stringBuilder.Append(" { ");
            if (this.PrintMembers(stringBuilder))
                stringBuilder.Append(' ');
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Name = ");
            builder.Append((object) this.Name);
            builder.Append(", Type = ");
            builder.Append((object) this.Type);
            builder.Append(", Scope = ");
            builder.Append((object) this.Scope);
            builder.Append(", IsRequired = ");
            builder.Append(this.IsRequired.ToString());
            return true;
        }

        public static bool operator !=(ServiceDetails left, ServiceDetails right)
            => !(left == right);

        public static bool operator ==(ServiceDetails left, ServiceDetails right)
            => left.Equals(right);

        /// <summary>
        /// Uses the same hash scheme as the class details, over all four fields.
        /// </summary>
        public override int GetHashCode()
            => ((EqualityComparer<string>.Default.GetHashCode(this.Name) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.Type)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.Scope)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.IsRequired);

        public override bool Equals(object? obj)
            => obj is ServiceDetails equatable && this.Equals(equatable);

        public bool Equals(ServiceDetails other)
            => EqualityComparer<string>.Default.Equals(this.Name, other.Name) && EqualityComparer<string>.Default.Equals(this.Type, other.Type) && EqualityComparer<string>.Default.Equals(this.Scope, other.Scope) && EqualityComparer<bool>.Default.Equals(this.IsRequired, other.IsRequired);
    }
}
