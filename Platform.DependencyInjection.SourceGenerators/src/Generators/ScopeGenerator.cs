/*
 * Generates, for each partial class marked with the scope attribute, a partial declaration that
 * exposes a lazily created dependency-injection scope and one lazily resolved property per field
 * marked as a scoped service. GetClassDetails reads the class and its attributed fields into value
 * records, the pipeline de-duplicates them, and Execute renders each through GenerateCode and
 * RenderServiceProperty. The generated scope is registered through AddDisposable, which the class
 * has to provide, for example from the disposable generators.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Threading;
using CodegenCS;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using Platform.DependencyInjection.SourceGenerators;
using Platform.DependencyInjection.SourceGenerators.Models;

namespace Platform.DependencyInjection.SourceGenerators.Generators
{
	[Generator]
    public class ScopeGenerator : IIncrementalGenerator
    {
	    private readonly record struct ServiceProviderClassDetails : IEquatable<ServiceProviderClassDetails>
	    {
		    public readonly string Name;
		    public readonly string Namespace;
		    public readonly string Definition;
		    public readonly EquatableArray<ServiceDetails> Services;

		    public ServiceProviderClassDetails (string name, string @namespace, string definition, List<ServiceDetails> services)
		    {
			    Name = name;
			    Namespace = @namespace;
			    Definition = definition;
			    // ToArray copies the list, so later changes to it do not reach the record; the
			    // copy is wrapped in EquatableArray, on whose equality the record's own comparison
			    // depends.
			    Services = new(services.ToArray());
		    }
	    }

	    private readonly record struct ServiceDetails : IEquatable<ServiceDetails>
	    {
		    public readonly string Name;
		    public readonly string Type;
		    public readonly bool IsRequired;

		    public ServiceDetails (string name, string type, bool isRequired)
		    {
			    Name = name;
			    Type = type;
			    IsRequired = isRequired;
		    }
	    }

	    private const string GenerateScopeAttributeName = "Platform.DependencyInjection.GenerateScopeAttribute";
		private const string ScopedServiceAttributeName = "Platform.DependencyInjection.ScopedServiceAttribute";
		
        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            var provider =
                context.SyntaxProvider
                    .ForAttributeWithMetadataName(
                        GenerateScopeAttributeName,
                        SyntaxExtensions.IsPartialClass,
                        GetClassDetails)
                    .Collect()
                    .SelectMany(static (o, _) => o.Distinct());

            context.RegisterSourceOutput(provider, Execute);
        }

        private static ServiceProviderClassDetails GetClassDetails(GeneratorAttributeSyntaxContext context, CancellationToken cancellationToken)
        {
	        var classDeclaration = (BaseTypeDeclarationSyntax)context.TargetNode;
	        var symbol = (INamedTypeSymbol)context.TargetSymbol;
	        var semanticModel = context.SemanticModel;

	        var name = symbol.Name;
	        var @namespace = classDeclaration.GetNamespace();
	        var serviceProviderAttribute = symbol.GetAttributes().FirstOrDefault(a => a.AttributeClass?.ToString() == GenerateScopeAttributeName);
	        // Removes the namespace and the dot after it, so "My.App.Orders" in namespace "My.App"
	        // yields "Orders" as the declared class name.
	        var definition = symbol.ToString().Substring(@namespace.Length+1);

            var requiredServices = symbol.GetMembers();
            // The member count is an upper bound on the number of services, so the list never has
            // to grow.
            var services = new List<ServiceDetails>(requiredServices.Length);

	        foreach ( var member in requiredServices )
	        {
		        // Only fields are considered; properties or methods carrying the scoped-service
		        // attribute are ignored.
		        if ( member is IFieldSymbol serviceSymbol )
		        {
					var serviceAttribute = serviceSymbol.GetAttributes().FirstOrDefault(a => a.AttributeClass?.ToString() == ScopedServiceAttributeName);

					if (serviceAttribute != null)
			        {
				        var serviceName = member.Name;
				        var type = serviceSymbol.Type.ToFullName();
				        // Read via GetAttributeValue with the name "isOptional", index 0 and a
				        // default of false, so a service counts as required unless that lookup
				        // yields true.
				        var isOptional = serviceAttribute.GetAttributeValue<bool>("isOptional", 0, defaultValue: false);
				        var isRequired = !isOptional;
				        services.Add (new ServiceDetails(serviceName, type, isRequired));
			        }
		        }
	        }

            return new ServiceProviderClassDetails(name, @namespace, definition, services);
        }

        /// <summary>
        /// The Scope getter creates the scope on first read from the global ServiceHost provider
        /// and registers it with AddDisposable so the class's disposal can release it; every
        /// service property resolves through that one scope.
        /// </summary>
        private static FormattableString GenerateCode( ServiceProviderClassDetails item)
        {
	        // Service properties are rendered one after another using the separator behavior set
	        // here.
	        var options = new RenderEnumerableOptions { BetweenItemsBehavior = ItemsSeparatorBehavior.PlaceDelimiterAndBreakLineBetweenItems };

	        return
	            $$"""
		            using Microsoft.Extensions.DependencyInjection;

		            namespace {{item.Namespace}};
		            
		            partial class {{item.Definition}}
		            {
		                protected global::Platform.DependencyInjection.IScope Scope
		                {
		            	    get 
		            	    {
		            		    if (_Scope == null)
		            			    AddDisposable(_Scope = global::Platform.DependencyInjection.IServiceProviderExtensions.GenerateScope(global::Platform.ServiceHost.ServiceProvider));
		            		    return _Scope;
		            	    }
		                }
		                private global::Platform.DependencyInjection.IScope _Scope;

		                {{item.Services.Select (RenderServiceProperty).Render(options)}}
		            }
		            """;
         }

	    private static FormattableString RenderServiceProperty (ServiceDetails service)
	    {
		    // Leading underscores are removed before casing, so field "_orders" reaches
		    // ToPascalCase as "orders".
		    var serviceName = service.Name.TrimStart('_').ToPascalCase();

			// Required services keep the field's type and call GetRequiredService, which throws
			// when the service is not registered; optional ones get a nullable type and
			// GetService, which returns null, so an unresolved optional service is looked up again
			// on each read. A resolved value is cached in the original field.
			return
				$$"""
				public {{service.Type}}{{Symbols.IF(!service.IsRequired)}}?{{Symbols.ENDIF}} {{serviceName}}
				{
				    get 
				    {
				        if ({{service.Name}} == null)
				            {{service.Name}} = Scope.ServiceProvider.Get{{Symbols.IF(service.IsRequired)}}Required{{Symbols.ENDIF}}Service<{{service.Type}}>();
				        return {{service.Name}};
				    }
				}
				""";
		}

        /// <summary>
        /// Hint name is keyed by namespace and name, so same-named classes do not clash.
        /// </summary>
        private static void Execute (SourceProductionContext context, ServiceProviderClassDetails item)
	    {
		    // Stops before any rendering if generation has been cancelled.
		    context.CancellationToken.ThrowIfCancellationRequested();
		    using var writer = new CodegenTextWriter();
		    writer.Write(GenerateCode(item));
		    // Class Orders in My.App produces the hint name "My.App.Orders.ScopedServices.g.cs".
		    context.AddSource($"{item.Namespace}.{item.Name}.ScopedServices.g.cs", SourceText.From(writer.GetContents(), Encoding.UTF8));
	    }
    }
}
