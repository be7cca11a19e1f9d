/*
 * Generates a second partial declaration, holding lazily resolved service properties, for each
 * partial class marked with the service or scope-service attributes. GetClassDetails reads those
 * attributes into value-equal records. It adds a property named ServiceProvider, and, when a
 * scoped service exists, one named ServiceScope, unless the class or a visible base already
 * supplies it. Execute renders each record through GenerateCode and RenderServiceProperty into its
 * own source file. Generated getters other than ServiceProvider cache their result in a private
 * backing field, and scoped services resolve through the scope property's ServiceProvider.
 */
using CodegenCS;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

using Platform.DependencyInjection.SourceGenerators.Models;

using System.Text;

namespace Platform.DependencyInjection.SourceGenerators.Generators;

#pragma warning disable RS1036, RS1024

[Generator]
public class ServiceGenerator : IIncrementalGenerator
{
    /// <summary>
    /// The `1 suffix is the metadata name of the generic attribute form, which takes the service
    /// type as its type argument.
    /// </summary>
    public const string GenerateServiceAttributeName = "Platform.DependencyInjection.GenerateServiceAttribute";
    public const string GenerateServiceOfTAttributeName = "Platform.DependencyInjection.GenerateServiceAttribute`1";

    public const string GenerateScopeServiceAttributeName = "Platform.DependencyInjection.GenerateScopeServiceAttribute";
    public const string GenerateScopeServiceOfTAttributeName = "Platform.DependencyInjection.GenerateScopeServiceAttribute`1";

    /// <summary>
    /// All four names feed the syntax provider in Initialize; GetClassDetails then reads every
    /// matching attribute declared on the class itself.
    /// </summary>
    public static readonly string[] Attributes =
    [
        GenerateServiceAttributeName,
        GenerateServiceOfTAttributeName,
        GenerateScopeServiceAttributeName,
        GenerateScopeServiceOfTAttributeName,
    ];

    /// <summary>
    /// Holds everything rendering needs as strings, flags and an EquatableArray, so equal details
    /// compare equal and the incremental pipeline can reuse earlier output.
    /// </summary>
    private readonly record struct ServiceProviderClassDetails : IEquatable<ServiceProviderClassDetails>
    {
        public readonly string                               Name;
        public readonly string                               Namespace;
        public readonly string                               Definition;
        public readonly bool                                 IsStatic;
        public readonly bool                                 IncludePrivateLogger;
        public readonly bool                                 IncludeProtectedLogger;
        public readonly EquatableArray<ServiceDetails> Services;

        public ServiceProviderClassDetails(string name, string @namespace, string definition, bool isStatic, List<ServiceDetails> services)
        {
            Name                   = name;
            Namespace              = @namespace;
            Definition             = definition;
            IsStatic               = isStatic;
            IncludePrivateLogger   = false;
            IncludeProtectedLogger = false;
            Services               = new EquatableArray<ServiceDetails>(services.ToArray());
        }
    }

    /// <summary>
    /// One generated property: Name is the property and the backing-field suffix, Type the fully
    /// qualified type, and Accessibility the modifiers written before the property. IsScoped routes
    /// resolution through the scope, and IsRequired selects GetRequiredService and a non-nullable
    /// field.
    /// </summary>
    private readonly record struct ServiceDetails : IEquatable<ServiceDetails>
    {
        public readonly string Name;
        public readonly string Type;
        public readonly string Accessibility;
        public readonly bool   IsScoped;
        public readonly bool   IsRequired;

        public ServiceDetails(string name, string type, string accessibility, bool isScoped, bool isRequired)
        {
            Name          = name;
            Type          = type;
            Accessibility = accessibility;
            IsScoped      = isScoped;
            IsRequired    = isRequired;
        }
    }

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        var provider = context.SyntaxProvider
                              .ForAttributesWithMetadataNames(Attributes, SyntaxExtensions.IsPartialClass, GetClassDetails)
                              .Collect()
                              .SelectMany((x, _) => x.Distinct());

        context.RegisterSourceOutput(provider, Execute);
    }

    private static string GetPropertyName(AttributeData attribute, string type)
    {
        string? name = attribute.GetAttributeValue<string?>("name", nameFilter: 1);

        if (!String.IsNullOrEmpty(name))
            return name;

        name = type;

        if (name.StartsWith("I"))
            name = name.Substring(1);

        var index = name.LastIndexOf('<');
        if (index == -1)
            return name;

        name = name.Substring(index + 1);

        index = name.IndexOf('>');
        if (index == -1)
            return name;

        name = name.Substring(0, index);

        name = name.Replace(",", "").Replace(" ", "");

        return name.Trim();
    }

    /// <summary>
    /// Returns true when the base type carries the non-generic service attribute with the default
    /// property name ServiceProvider and an accessibility containing protected or public, so the
    /// derived class can reach the inherited property. An omitted accessibility counts as private
    /// and fails the test. The generic attribute never matches, since its class name includes its
    /// type argument.
    /// </summary>
    private static bool HasBaseClassWithServiceProviderAttribute(INamedTypeSymbol classSymbol)
    {
        if (classSymbol.BaseType == null)
            return false;

        var attributes = classSymbol.BaseType.GetAllAttributes();

        return attributes.Any(a => a.AttributeClass?.ToString() == GenerateServiceAttributeName
                                && a.GetAttributeValue<string>("name", nameFilter: 1, defaultValue: "ServiceProvider") == "ServiceProvider"
                                && (a.GetAttributeValue<string>("accessibility", nameFilter: 0, defaultValue: "private")?
                                      .Contains("protected") == true
                                 || a.GetAttributeValue<string>("accessibility", nameFilter: 0, defaultValue: "private")?
                                     .Contains("public") == true));
    }

    /// <summary>
    /// Applies the same test as the provider check, here to the non-generic scope attribute and the
    /// default name ServiceScope.
    /// </summary>
    private static bool HasBaseClassWithScopedProviderAttribute(INamedTypeSymbol classSymbol)
    {
        if (classSymbol.BaseType == null)
            return false;

        var attributes = classSymbol.BaseType.GetAllAttributes();

        return attributes.Any(a => a.AttributeClass?.ToString() == GenerateScopeServiceAttributeName
                                && a.GetAttributeValue<string>("name", nameFilter: 1, defaultValue: "ServiceScope") == "ServiceScope"
                                && (a.GetAttributeValue<string>("accessibility", nameFilter: 0, defaultValue: "private")?
                                      .Contains("protected") == true
                                 || a.GetAttributeValue<string>("accessibility", nameFilter: 0, defaultValue: "private")?
                                     .Contains("public") == true));
    }

    private static ServiceProviderClassDetails GetClassDetails(GeneratorAttributeSyntaxContext context, CancellationToken cancellationToken)
    {
        var typeDeclarationSyntax = (BaseTypeDeclarationSyntax)context.TargetNode;
        var classSymbol           = (INamedTypeSymbol)context.TargetSymbol;
        var semanticModel         = context.SemanticModel;
        var className             = classSymbol.Name;
        var @namespace            = typeDeclarationSyntax.GetNamespace();

        var services = new List<ServiceDetails>();

        // Both the plain and the generic service attribute pass this prefix test, because the
        // generic class's display name begins with the same text followed by its type argument.
        foreach (var attribute in classSymbol.GetAttributes()
                                             .Where(a => a.AttributeClass?.ToString()
                                                          ?.StartsWith(GenerateServiceAttributeName) ??
                                                             false))
        {
            var attributeSyntax = attribute.GetSyntax(cancellationToken);

            if (attributeSyntax == null)
                continue;

            // The property name is derived from the type as written in the attribute, not from the
            // qualified form assigned below.
            string serviceType = attribute.AttributeClass!.TypeArguments.Length == 0
                ? "IServiceProvider"
                : attributeSyntax.GetAttributeGenericTypeArgument(0);

            if (serviceType == null)
                continue;

            string serviceName = GetPropertyName(attribute, serviceType);

            // A member the class declares itself is not generated again.
            if (String.IsNullOrEmpty(serviceName) || classSymbol.GetMembers(serviceName).Any())
                continue;

            // The emitted type is fully qualified, so it binds without the usings of the class's file.
            serviceType = attribute.AttributeClass.TypeArguments.Length == 0
                ? "global::System.IServiceProvider"
                : attribute.AttributeClass.TypeArguments[0].ToFullName();

            bool   isOptional    = attribute.GetAttributeValue<bool>("isOptional", 2);
            string accessibility = attribute.GetAttributeValue<string>("accessibility", nameFilter: 0, defaultValue: "private");

            var accessibilityList = new List<string>();

            // For a static class, static is prepended unless the accessibility already contains
            // it, so the default private becomes static private.
            if (classSymbol.IsStatic && !accessibility.Contains("static"))
                accessibilityList.Add("static");

            // An empty accessibility adds no modifier, which leaves the member private by C#'s
            // default.
            if (!String.IsNullOrEmpty(accessibility))
                accessibilityList.Add(accessibility);

            services.Add(new ServiceDetails(serviceName, serviceType, String.Join(" ", accessibilityList), false, !isOptional));
        }

        // Every resolving getter reads ServiceProvider, so a property of that name is added unless
        // a service already has a type ending in IServiceProvider, a visible base supplies one, or
        // the class declares a member with that name. Its empty accessibility keeps it private.
        if (!services.Any(s => s.Type.EndsWith("IServiceProvider")) && !HasBaseClassWithServiceProviderAttribute(classSymbol)
            && !classSymbol.GetMembers("ServiceProvider").Any())
            services.Add(new ServiceDetails("ServiceProvider", "global::System.IServiceProvider", classSymbol.IsStatic ? "static" : "", false, true));

        // Scope attributes are read the same way, but their services are marked scoped, and one
        // without a type argument defaults to IServiceScope.
        foreach (var scopeAttribute in classSymbol.GetAttributes()
                                                  .Where(a => a.AttributeClass?.ToString()
                                                               ?.StartsWith(GenerateScopeServiceAttributeName) ??
                                                                  false))
        {
            var attributeSyntax = scopeAttribute.GetSyntax(cancellationToken);

            if (attributeSyntax == null)
                continue;

            string serviceType = scopeAttribute.AttributeClass!.TypeArguments.Length == 0
                ? "IServiceScope"
                : attributeSyntax.GetAttributeGenericTypeArgument(0);

            if (serviceType == null)
                continue;

            string serviceName = GetPropertyName(scopeAttribute, serviceType);

            if (String.IsNullOrEmpty(serviceName) || classSymbol.GetMembers(serviceName).Any())
                continue;

            serviceType = scopeAttribute.AttributeClass.TypeArguments.Length == 0
                ? "global::Microsoft.Extensions.DependencyInjection.IServiceScope"
                : scopeAttribute.AttributeClass.TypeArguments[0].ToFullName();

            string accessibility = scopeAttribute.GetAttributeValue<string>("accessibility", nameFilter: 0, defaultValue: "private");
            bool   isOptional    = scopeAttribute.GetAttributeValue<bool>("isOptional", 2);

            var accessibilityList = new List<string>();

            if (classSymbol.IsStatic && !accessibility.Contains("static"))
                accessibilityList.Add("static");

            if (!String.IsNullOrEmpty(accessibility))
                accessibilityList.Add(accessibility);

            services.Add(new ServiceDetails(serviceName, serviceType, String.Join(" ", accessibilityList), true, !isOptional));
        }

        // Scoped getters resolve through a scope property, so ServiceScope is added only when at
        // least one scoped service exists and no scope is available from a service type, a visible
        // base or a declared member.
        if (services.Any(s => s.IsScoped))
        {
            if (!services.Any(s => s.Type.EndsWith("IServiceScope")) && !HasBaseClassWithScopedProviderAttribute(classSymbol)
                && !classSymbol.GetMembers("ServiceScope").Any())
                services.Add(new ServiceDetails("ServiceScope", "global::Microsoft.Extensions.DependencyInjection.IServiceScope", classSymbol.IsStatic ? "static" : "", true, true));
        }

        // Definition is the display name with the namespace and its dot removed, and it keeps any
        // generic parameters; App.Jobs.Worker<T> in namespace App.Jobs gives Worker<T>.
        return new ServiceProviderClassDetails(className, @namespace, classSymbol.ToString()[(@namespace.Length + 1)..], classSymbol.IsStatic, services);
    }

    private static FormattableString GenerateCode(ServiceProviderClassDetails item)
    {
        var options = new RenderEnumerableOptions
        {
            BetweenItemsBehavior = ItemsSeparatorBehavior.EnsureFullEmptyLine,
        };

        var generatorVersion  = typeof(ObservableGenerator).Assembly.GetName().Version.ToString();
        var generatorFullName = typeof(ObservableGenerator).FullName;

        // The Logging namespace is imported only when a service type ends in ILogger, because the
        // logger getter names ILoggerFactory without qualification.
        return $$"""
                 using System;
                 {{Symbols.IF(item.Services.Any(s => s.Type.EndsWith("ILogger")))}}using Microsoft.Extensions.Logging;
                 {{Symbols.ENDIF}}using Microsoft.Extensions.DependencyInjection;

                 namespace {{item.Namespace}};

                 partial class {{item.Definition}}
                 {
                     {{item.Services.Select(s => RenderServiceProperty(item, s)).Render(options)}}
                 }
                 """;
    }

    private static FormattableString RenderServiceProperty(ServiceProviderClassDetails item, ServiceDetails service)
    {
        var accessibility          = service.Accessibility;
        // Scoped getters use the name of the first IServiceScope property. When there is none,
        // FirstOrDefault returns a default struct whose Name is null, and the fallback
        // ServiceScope applies.
        var scopeName              = item.Services.FirstOrDefault(s => s.Type.EndsWith("IServiceScope")).Name ?? "ServiceScope";

        if (!string.IsNullOrEmpty(accessibility))
            accessibility += " ";

        var generatorVersion  = typeof(ObservableGenerator).Assembly.GetName().Version.ToString();
        var generatorFullName = typeof(ObservableGenerator).FullName;

        // Every backing field emitted here is private, and it is static when the property is, so a
        // static getter can reach it.
        string privateOrStaticKeyword = service.Accessibility.Contains("static")
            ? "private static"
            : "private";

        // The type's ending picks the shape, in this order: IServiceProvider returns the host's
        // provider with no field, IServiceScope builds a lazy scope, any type not ending in
        // ILogger is resolved from the container, and a plain ILogger is built from
        // ILoggerFactory. A generic ILogger<T> ends in '>' and so takes the container branch.
        if (service.Type.EndsWith("IServiceProvider"))
            return $$"""
                     [global::System.CodeDom.Compiler.GeneratedCode("{{generatorFullName}}", "{{generatorVersion}}")]
                     {{accessibility}}{{service.Type}} {{service.Name}}
                         => global::Platform.ServiceHost.ServiceProvider;
                     """;

        // The scope is created from ServiceProvider on first read and passed to AddDisposable,
        // which the class must provide for the generated code to compile.
        if (service.Type.EndsWith("IServiceScope"))
            return $$"""
                     [global::System.CodeDom.Compiler.GeneratedCode("{{generatorFullName}}", "{{generatorVersion}}")]
                     {{accessibility}}{{service.Type}} {{service.Name}}
                     {
                         get
                         {
                             if (_{{service.Name}} == null)
                                 AddDisposable( _{{service.Name}} = global::Platform.DependencyInjection.IServiceProviderExtensions.GenerateScope(ServiceProvider) );
                             return _{{service.Name}};
                         }
                     }
                         
                     [global::System.CodeDom.Compiler.GeneratedCode("{{generatorFullName}}", "{{generatorVersion}}")]
                     {{privateOrStaticKeyword}} {{service.Type}}{{Symbols.IF(!service.IsRequired)}}?{{Symbols.ENDIF}} _{{service.Name}};
                     """;

        // The service is resolved on first read and cached. An optional service uses GetService;
        // while that returns null, the field stays null and the lookup repeats on each read. A
        // scoped service reads through the scope, as in
        // ServiceScope.ServiceProvider.GetRequiredService<T>().
        if (!service.Type.EndsWith("ILogger"))
            return $$"""
                     [global::System.CodeDom.Compiler.GeneratedCode("{{generatorFullName}}", "{{generatorVersion}}")]
                     {{accessibility}}{{service.Type}} {{service.Name}}
                     {
                         get 
                         {
                             if (_{{service.Name}} == null)
                                 _{{service.Name}} = {{Symbols.IF(service.IsScoped)}}{{scopeName}}.{{Symbols.ENDIF}}ServiceProvider.Get{{Symbols.IF(service.IsRequired)}}Required{{Symbols.ENDIF}}Service<{{service.Type}}>();
                             return _{{service.Name}};
                         }
                     }

                     [global::System.CodeDom.Compiler.GeneratedCode("{{generatorFullName}}", "{{generatorVersion}}")]
                     {{privateOrStaticKeyword}} {{service.Type}}{{Symbols.IF(!service.IsRequired)}}?{{Symbols.ENDIF}} _{{service.Name}};
                     """;

        // A private logger's category is an emitted interpolated string made of the runtime type
        // and the declaring class. An App.DerivedJob instance whose logger comes from App.Worker
        // logs as App.DerivedJob(App.Worker). Other accessibilities use the runtime type.
        var logCategory = service.Accessibility.Contains("private")
            ? $"$\"{{GetType().FullName}}({item.Namespace}.{item.Definition})\""
            : "GetType()";

        // A static class has no instance to ask for its type.
        if (item.IsStatic)
            logCategory = $"typeof({item.Definition})";

        // The factory is fetched under the same required-or-optional rule, and ?. leaves the
        // logger null when an optional factory is missing.
        return $$"""
                 [global::System.CodeDom.Compiler.GeneratedCode("{{generatorFullName}}", "{{generatorVersion}}")]
                 {{accessibility}}{{service.Type}} {{service.Name}}
                 {
                     get 
                     {
                         if (_{{service.Name}} == null)
                             _{{service.Name}} = ServiceProvider.Get{{Symbols.IF(service.IsRequired)}}Required{{Symbols.ENDIF}}Service<ILoggerFactory>()?.CreateLogger({{logCategory}});
                         return _{{service.Name}};
                     }
                 }

                 [global::System.CodeDom.Compiler.GeneratedCode("{{generatorFullName}}", "{{generatorVersion}}")]
                 {{privateOrStaticKeyword}} {{service.Type}}{{Symbols.IF(!service.IsRequired)}}?{{Symbols.ENDIF}} _{{service.Name}};
                 """;
    }

    private static void Execute(SourceProductionContext context, ServiceProviderClassDetails item)
    {
        // Stops before rendering if the build has been cancelled.
        context.CancellationToken.ThrowIfCancellationRequested();

        using var writer = new CodegenTextWriter();

        // The writer renders GenerateCode's formattable string, and its contents become the file.
        // For namespace App and class Cache<T>, the hint name is
        // App.Cache{T}.ServiceGenerator.g.cs.
        writer.Write(GenerateCode(item));

        // The namespace and the definition, generic brackets replaced, keep the hint name unique
        // when two marked classes share a name.
        context.AddSource($"{item.Namespace}.{item.Definition.Replace('<', '{').Replace('>', '}')}.ServiceGenerator.g.cs", SourceText.From(writer.GetContents(), Encoding.UTF8));
    }
}
