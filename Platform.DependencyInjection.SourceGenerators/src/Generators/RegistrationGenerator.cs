using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using CodegenCS;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using System.Text;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Platform.DependencyInjection.SourceGenerators.Models;

namespace Platform.DependencyInjection.SourceGenerators.Generators;

[Generator]
public class RegistrationGenerator : IIncrementalGenerator
{
    /// <summary>
    /// Full name of the <see cref="GenerateRegistrationsAttribute"/>.
    /// </summary>
#pragma warning disable S1075 // URIs should not be hardcoded
public const string AttributeName = "Platform.DependencyInjection.GenerateRegistrationsAttribute";
#pragma warning restore S1075 // URIs should not be hardcoded

    /// <inheritdoc cref="IIncrementalGenerator.Initialize"/>
    public void Initialize ( IncrementalGeneratorInitializationContext context )
    {
        // The predicate restricts targets to non-abstract partial classes, because the generated
        // file adds members to a partial declaration of the same class.
        var items = context.SyntaxProvider
            .ForAttributeWithMetadataName<RegistrationDetails>(
                AttributeName,
                SyntaxExtensions.IsNonAbstractPartialClass,
                GetRegistrationDetails )
            .Collect()
            .SelectMany( ( o, _ ) => o.Distinct() );

        // Each distinct item produces its own source file; two marked classes with the same Name
        // would produce the same hint name.
        context.RegisterSourceOutput( items, Execute );
    }

    /// <summary>
    /// Scans every class in the whole compilation, not just the marked one, so every marked class
    /// gets the full list of services in the compilation.
    /// </summary>
    private static RegistrationDetails GetRegistrationDetails ( GeneratorAttributeSyntaxContext context, CancellationToken cancellationToken )
    {
        var node = (BaseTypeDeclarationSyntax)context.TargetNode;
        var type = (INamedTypeSymbol)context.TargetSymbol;
        var model = context.SemanticModel;

        // Get general metadata
        var name = type.Name;
        var ns = node.GetNamespace();
        // Reads the bool at constructor position 0; when the attribute is absent or the argument
        // is not given, the helper's default decides.
        var registerAllModules = type.GetAttributes()
            .FirstOrDefault( a => a.AttributeClass?.ToString() == AttributeName )
            .GetAttributeValue<bool>( "registerAllModules", 0 );

        var services = new List<ServiceDetails>();

        // Register all services with service annotation
        foreach ( var symbol in model.Compilation.SyntaxTrees
                    .SelectMany( t => t.GetRoot()
                                      .DescendantNodes( node => node.IsKind( SyntaxKind.CompilationUnit )
                                                                || node.IsKind( SyntaxKind.NamespaceDeclaration )
                                                                || node.IsKind( SyntaxKind.FileScopedNamespaceDeclaration ) ) )
                    .Where( node => node.IsKind( SyntaxKind.ClassDeclaration ) )
                    .OfType<ClassDeclarationSyntax>()
                    .Where( c => c.IsNonAbstractClass() )
                    .Select( c => model.Compilation.GetSemanticModel( c.SyntaxTree ).GetDeclaredSymbol( c ) )
                    // A partial class declared in several files is registered once.
                    .Distinct<INamedTypeSymbol?>( SymbolEqualityComparer.Default ) )
        {
            // GetDeclaredSymbol can return null for a declaration it cannot bind; such classes are
            // skipped.
            if ( symbol is null )
            {
                continue;
            }

            // Every generator sees every class, so one class can schedule several registrations of
            // different kinds.
            foreach (var registrationGenerator in RegistrationGenerators)
            {
                registrationGenerator.Schedule(services, symbol);
            }
        }

        // list out all modules for calling their register methods
        var modules = new List<string>();
        // Without registerAllModules the list stays empty, and the Hosting using and the
        // Extensions class are left out of the output.
        if (registerAllModules)
        {
            // Every class carrying the marker attribute is a module, including the current one, so
            // AddModules also calls its own ConfigureServices.
            // Modules of referenced assemblies are called only where they are public.
            modules = model.Compilation.GlobalNamespace
                .GetAllTypesWithAttribute( AttributeName )
                .Where( t => t.DeclaredAccessibility == Accessibility.Public
                             || SymbolEqualityComparer.Default.Equals( t.ContainingAssembly, model.Compilation.Assembly ) )
                .Select( t => t.ToFullName() )
                .Distinct()
                .ToList();
        }

        // Create the registration details
        return new RegistrationDetails( name, ns, services, modules );
    }

    private static void Execute ( SourceProductionContext context, RegistrationDetails item )
    {
        // Stops before rendering if the build has been cancelled.
        context.CancellationToken.ThrowIfCancellationRequested();

        using var codeWriter = new CodegenTextWriter();
        codeWriter.Write( GenerateCode( item ) );
        // The namespace keeps the hint name unique when two marked classes share a name.
        context.AddSource( $"{item.Namespace}.{item.Name}.Registration.g.cs", SourceText.From( codeWriter.GetContents(), Encoding.UTF8 ) );
    }

    /// <summary>
    /// Order matters: Render uses the first generator whose ShouldRender matches, and Schedule adds
    /// registrations in this order for each class.
    /// </summary>
    private static readonly RegistrationGeneratorBase[] RegistrationGenerators = [ new RegistrationGeneratorServices(),
                                                                                   new RegistrationGeneratorOptions(),
                                                                                   new RegistrationGeneratorHttpClients(),
                                                                                   new RegistrationGeneratorDbContexts(),
                                                                                   new RegistrationGeneratorTypeMaps(),
                                                                                   new RegistrationGeneratorResolvers(),
                                                                                 ];
    
    /// <summary>
    /// Item separators are placed only between items, so no extra separator follows the last
    /// registration. OnConfigureServices runs after all generated registrations, letting user code
    /// override them.
    /// </summary>
    private static FormattableString GenerateCode ( RegistrationDetails item )
    {
        var options = new RenderEnumerableOptions { BetweenItemsBehavior = ItemsSeparatorBehavior.DoNotPlaceSeparatorAfterLastItem };
        // The GeneratedCode attribute records the assembly version and full name of
        // ObservableGenerator, not of this generator.
        var version = typeof( ObservableGenerator ).Assembly.GetName().Version.ToString();
        var type = typeof( ObservableGenerator ).FullName;
        return $$"""
                using Microsoft.Extensions.Configuration;
                using Microsoft.Extensions.DependencyInjection;
                {{Symbols.IF(item.Modules.Any())}}using Microsoft.Extensions.Hosting;
                {{Symbols.ENDIF}}            
                namespace {{item.Namespace}};

                partial class {{item.Name}}
                {
                    [global::System.CodeDom.Compiler.GeneratedCode("{{type}}", "{{version}}")]
                    static partial void OnConfigureServices(IServiceCollection services, IConfiguration configuration = null);
                    
                    [global::System.CodeDom.Compiler.GeneratedCode("{{type}}", "{{version}}")]
                    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                    public static void ConfigureServices(IServiceCollection services, IConfiguration configuration = null)
                    {
                        {{item.Services.Select( Render ).Render( options )}}
                        OnConfigureServices(services, configuration);
                    }
                }
                {{Symbols.IF(item.Modules.Any())}}
                internal static class {{item.Name}}Extensions
                {
                    [global::System.CodeDom.Compiler.GeneratedCode("{{type}}", "{{version}}")]
                    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                    public static void AddModules( this IServiceCollection services, IConfiguration configuration = null)
                    {
                        {{item.Modules.Select( m => $"{m}.ConfigureServices(services, configuration);").Render( options )}}                
                    }

                    [global::System.CodeDom.Compiler.GeneratedCode("{{type}}", "{{version}}")]
                    public static void AddModules( this IHostBuilder builder )
                        => builder.ConfigureServices((context, services) => services.AddModules( context.Configuration ));
                }
                {{Symbols.ENDIF}}
                """;
    }

    /// <summary>
    /// Generates the code for a single service registration method call.
    /// </summary>
    /// <param name="service">Details of the service registration to generate.</param>
    /// <returns>Code fragment.</returns>
    /// <exception cref="NotImplementedException">Attribute not supported.</exception>
    private static FormattableString Render (ServiceDetails service)
    {
        // A ServiceDetails with no matching generator aborts generation with
        // NotImplementedException.
        foreach (var registrationGenerator in RegistrationGenerators)
        {
            if (registrationGenerator.ShouldRender(service))
            {
                return registrationGenerator.Render(service);
            }
        }

        throw new NotImplementedException("No renderer for generator attribute");
    }

    /// <summary>
    /// Details of a particular service registration.
    /// </summary>
    internal readonly record struct ServiceDetails
    {
        /// <summary>Fully qualified name of the registration attribute.</summary>
        public readonly string AttributeName;

        /// <summary>Details of an <c>IServiceCollection</c> registration.</summary>
        public readonly RegistrationGeneratorServices.Details ServiceRegistration;

        /// <summary>Details of an <c>IOptions</c> registration.</summary>
        public readonly RegistrationGeneratorOptions.Details OptionRegistration;

        /// <summary>Details of an <c>IHttpClientFactory</c> registration.</summary>
        public readonly RegistrationGeneratorHttpClients.Details HttpClientRegistration;

        /// <summary>Details of an <c>IDbContextFactory</c> registration.</summary>
        public readonly RegistrationGeneratorDbContexts.Details DbContextRegistration;

        /// <summary>Details of an <c>IMapper</c> configuration.</summary>
        public readonly RegistrationGeneratorTypeMaps.Details TypeMapRegistration;

        /// <summary>Details of a resolver registration.</summary>
        public readonly RegistrationGeneratorResolvers.Details ResolverRegistration;

        /// <inheritdoc cref="ServiceDetails"/>
        /// <param name="attributeName">Fully qualified name of the registration attribute.</param>
        /// <param name="details">Details of an <c>IServiceCollection</c> registration.</param>
        public ServiceDetails(string attributeName, RegistrationGeneratorServices.Details details)
            : this()
        {
            // Only the field for this kind is set; every other details field keeps its default
            // value.
            AttributeName = attributeName;
            ServiceRegistration = details;
        }

        /// <inheritdoc cref="ServiceDetails"/>
        /// <param name="attributeName">Fully qualified name of the registration attribute.</param>
        /// <param name="details">Details of an <c>IOptions</c> registration.</param>
        public ServiceDetails(string attributeName, RegistrationGeneratorOptions.Details details)
            : this()
        {
            AttributeName = attributeName;
            OptionRegistration = details;
        }

        /// <inheritdoc cref="ServiceDetails"/>
        /// <param name="attributeName">Fully qualified name of the registration attribute.</param>
        /// <param name="details">Details of an <c>IHttpClientFactory</c> registration.</param>
        public ServiceDetails(string attributeName, RegistrationGeneratorHttpClients.Details details)
            : this()
        {
            AttributeName = attributeName;
            HttpClientRegistration = details;
        }

        /// <inheritdoc cref="ServiceDetails"/>
        /// <param name="attributeName">Fully qualified name of the registration attribute.</param>
        /// <param name="details">Details of an <c>DbContextFactoryRegistration</c> registration.</param>
        public ServiceDetails(string attributeName, RegistrationGeneratorDbContexts.Details details)
            : this()
        {
            AttributeName = attributeName;
            DbContextRegistration = details;
        }

        /// <inheritdoc cref="ServiceDetails"/>
        /// <param name="attributeName">Fully qualified name of the registration attribute.</param>
        /// <param name="details">Details of an <c>IMapper</c> configuration.</param>
        public ServiceDetails(string attributeName, RegistrationGeneratorTypeMaps.Details details)
            : this()
        {
            AttributeName = attributeName;
            TypeMapRegistration = details;
        }

        /// <inheritdoc cref="ServiceDetails"/>
        /// <param name="attributeName">Fully qualified name of the registration attribute.</param>
        /// <param name="details">Details of an <c>ResolverRegistration</c> registration.</param>
        public ServiceDetails(string attributeName, RegistrationGeneratorResolvers.Details details)
            : this()
        {
            AttributeName = attributeName;
            ResolverRegistration = details;
        }
    }

    /// <summary>
    /// Collected details for code generation.
    /// </summary>
    internal readonly record struct RegistrationDetails
    {
        /// <summary>Name of the class.</summary>
        public readonly string Name;

        /// <summary>Name of the namespace containing the class.</summary>
        public readonly string Namespace;

        /// <summary>List of service registration details.</summary>
        public readonly EquatableArray<ServiceDetails> Services;

        /// <summary>List of module classes.</summary>
        public readonly EquatableArray<string> Modules;

        /// <inheritdoc cref="RegistrationDetails"/>
        /// <param name="name">Name of the class.</param>
        /// <param name="namespace">Name of the namespace containing the class.</param>
        /// <param name="services">List of service registration details.</param>
        /// <param name="modules">List of module classes.</param>
        public RegistrationDetails(string name, string @namespace, IEnumerable<ServiceDetails> services, IEnumerable<string> modules)
        {
            Name = name;
            Namespace = @namespace;
            // Copying into EquatableArray gives value equality, which the incremental pipeline
            // needs for caching and for Distinct.
            Services = new EquatableArray<ServiceDetails>( services.ToArray() );
            Modules = new EquatableArray<string>( modules.ToArray() );
        }
    }
}
