/*
 * Generates, for each partial class marked with the async-disposable attribute, a second partial
 * declaration that implements IAsyncDisposable and tracks the objects it owns. Initialize builds
 * an incremental pipeline: each attributed class passing the partial-class filter is turned by
 * GetClassDetails into a small value record, the records are collected and de-duplicated, and
 * Execute renders one source file per record through GenerateCode. Whether the class also carries
 * the sync disposable attribute decides which members are emitted here and which are left to that
 * other generator.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Threading;
using CodegenCS;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using Platform.DependencyInjection.SourceGenerators;

namespace Platform.DependencyInjection.SourceGenerators.Generators
{
	[Generator]
    public class AsyncDisposableGenerator : IIncrementalGenerator
    {
	    /// <summary>
	    /// Holds only strings and booleans, so the record's value equality lets the incremental
	    /// pipeline reuse earlier results and lets Distinct drop repeated entries.
	    /// </summary>
	    private readonly record struct AsyncDisposableClassDetails : IEquatable<AsyncDisposableClassDetails>
	    {
		    public readonly string Name;
		    public readonly string Namespace;
		    public readonly string Definition;
		    public readonly bool ImplementSyncDisposable;
		    public readonly bool ImplementAsyncDisposable = false;

		    public AsyncDisposableClassDetails (string name, string @namespace, string definition, bool implementSyncDisposable)
		    {
			    Name = name;
			    Namespace = @namespace;
			    Definition = definition;
			    ImplementSyncDisposable = implementSyncDisposable;
		    }
	    }

	    /// <summary>
	    /// Fully qualified names: the first is what ForAttributeWithMetadataName matches, the
	    /// second is compared with each attribute's class display string.
	    /// </summary>
	    private const string Attribute = "Platform.DependencyInjection.GenerateAsyncDisposableAttribute";
	    private const string SyncAttribute = "Platform.DependencyInjection.GenerateDisposableAttribute";
	    
        public void Initialize (IncrementalGeneratorInitializationContext context)
	    {
		    // Collect gathers all records into one array so Distinct can drop duplicates before
		    // SelectMany hands each remaining record to Execute on its own.
		    var assebmlyNameAndFileNameProvider =
			    context.SyntaxProvider
				    .ForAttributeWithMetadataName(
                        Attribute, 
                        SyntaxExtensions.IsPartialClass, 
                        GetClassDetails)
				    .Collect()
				    .SelectMany(static (o, _) => o.Distinct());

		    context.RegisterSourceOutput( assebmlyNameAndFileNameProvider, Execute );
	    }
	    
	    private static AsyncDisposableClassDetails GetClassDetails (GeneratorAttributeSyntaxContext context, CancellationToken cancellationToken)
	    {
		    var classDeclaration = (BaseTypeDeclarationSyntax)context.TargetNode;
		    var symbol = (INamedTypeSymbol)context.TargetSymbol;
		    var semanticModel = context.SemanticModel;

		    var name = symbol.Name;
		    var @namespace = classDeclaration.GetNamespace();
		    // Strips the namespace and its separating dot from the display name, so
		    // "My.App.Foo<T>" in namespace "My.App" becomes "Foo<T>", keeping type parameters for
		    // the generated declaration.
		    var fileName = symbol.ToString().Substring(@namespace.Length+1);
		    // When the sync attribute is also present, the generated code leaves out the
		    // Disposables set, expecting the sync generator to provide it, and calls that
		    // generator's Dispose(false).
		    var implementSyncDisposable = symbol.GetAllAttributes().Any(a => a.AttributeClass?.ToString() == SyncAttribute);

		    return new AsyncDisposableClassDetails(name, @namespace, fileName, implementSyncDisposable);
	    }

	    /// <summary>
	    /// The template uses the CodegenCS IF and ENDIF symbols to keep or drop blocks while
	    /// rendering. In DisposeAsyncCore the OnDisposeAsync hook runs first, then async
	    /// disposables are awaited and removed from the set, and only then are the remaining
	    /// IDisposable objects disposed, so an object implementing both interfaces is disposed
	    /// once, asynchronously. ReplaceAsyncDisposable takes a swap callback instead of a ref
	    /// parameter because async methods cannot have ref parameters.
	    /// </summary>
	    private static FormattableString GenerateCode (AsyncDisposableClassDetails item)
	    {
			var renderEnumerableToSourceCodeOptions = new RenderEnumerableOptions 
			{ 
				BetweenItemsBehavior = ItemsSeparatorBehavior.PlaceDelimiterAndBreakLineBetweenItems
			};

			// Async members are always emitted and use Disposables; with the sync attribute, that
			// and Dispose(bool), which DisposeAsync then calls, come from the sync generator.
			return $$"""
					namespace {{item.Namespace}};
					
					public partial class {{item.Definition}} : IAsyncDisposable
					{
					    {{Symbols.IF(!item.ImplementSyncDisposable)}}            
					    private HashSet<object> Disposables = new();

					    public void AddDisposable(object? disposable)
					    {
					        if (disposable is IDisposable or IAsyncDisposable)
					            Disposables.Add(disposable);
					    }   

					    public void ReplaceDisposable<T>( ref T currentDisposable, T newDisposable)
					        where T : class, IDisposable
					    {
					        var oldDisposable = Interlocked.Exchange(ref currentDisposable, newDisposable);
					
					        if (oldDisposable != null)
					        {
					            Disposables.Remove(oldDisposable);
					            oldDisposable.Dispose();
					        }
					
					        if (newDisposable != null)
					            Disposables.Add(newDisposable);
					    }
					    {{Symbols.ENDIF}}                        
					    /// <summary>
					    /// ReplaceAsyncDisposable( disposable, disposable => Interlocked.Exchange(ref currentDisposable, disposable)
					    /// </summary>
					    public async Task ReplaceAsyncDisposable<T>(T newDisposable, Func<T,T> replaceDisposableCallback)
					        where T : class, IAsyncDisposable
					    {
					        var oldDisposable = replaceDisposableCallback(newDisposable);
					
					        if (oldDisposable != null)
					        {
					            Disposables.Remove(oldDisposable);
					            await oldDisposable.DisposeAsync();
					        }
					
					        if (newDisposable != null)
					            Disposables.Add(newDisposable);
					    }
					
					    public async ValueTask DisposeAsync()
					    {
					        // Perform async cleanup.
					        await DisposeAsyncCore().ConfigureAwait(false);
					        {{Symbols.IF(item.ImplementSyncDisposable)}}            
					        // Dispose of unmanaged resources.
					        Dispose(false);
					        {{Symbols.ENDIF}}                        
					        // Suppress finalization.
					        GC.SuppressFinalize(this);
					    }
					
					    protected async ValueTask DisposeAsyncCore()
					    {
					        await OnDisposeAsync().ConfigureAwait(false);

					        foreach (var disposable in Disposables.OfType<IAsyncDisposable>()) await disposable.DisposeAsync();
					        Disposables.RemoveWhere(disposable => disposable is IAsyncDisposable);

					        foreach (var disposable in Disposables.OfType<IDisposable>()) disposable.Dispose();
					        Disposables.RemoveWhere(disposable => disposable is IDisposable);
					    }
					
					    protected virtual ValueTask OnDisposeAsync()
					        => ValueTask.CompletedTask;
					}
					""";
		}

	    /// <summary>
	    /// Hint names must be unique per compilation, so the namespace is included to keep classes
	    /// with the same simple name in different namespaces apart.
	    /// </summary>
	    private static void Execute (SourceProductionContext context, AsyncDisposableClassDetails item)
	    {
		    // Stops before any rendering if the generation run has been cancelled.
		    context.CancellationToken.ThrowIfCancellationRequested();
		    using var writer = new CodegenTextWriter();
		    // Writing through CodegenTextWriter renders the interpolated template, resolving its
		    // conditional symbols.
		    writer.Write(GenerateCode(item));
		    // For class Foo in My.App the hint name is "My.App.Foo.AsyncDisposable.g.cs"; the text
		    // is stored as UTF-8.
		    context.AddSource($"{item.Namespace}.{item.Name}.AsyncDisposable.g.cs", SourceText.From(writer.GetContents(), Encoding.UTF8));
	    }
    }
}
