/*
 * Generates a partial class that implements IDisposable, IAsyncDisposable or both for partial
 * classes marked with either disposal attribute. Initialize builds the incremental pipeline:
 * GetClassDetails reads each matched class into a DisposableClassDetails value, equal values are
 * dropped, and Execute renders GenerateCode's template through CodegenCS and adds it as a source
 * file. The generated half keeps a private set of tracked objects that its dispose methods
 * release, and offers virtual hooks the hand-written half can override for its own cleanup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using CodegenCS;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using Platform.DependencyInjection.SourceGenerators.Models;

// ReSharper disable InvokePartOfNullableVariable

namespace Platform.DependencyInjection.SourceGenerators.Generators;

/// <summary>
/// Generates Disposable and AsyncDisposable partial classes.
/// </summary>
[Generator]
public class DisposableGenerator : IIncrementalGenerator
{
    /// <summary>
    /// The pipeline watches both metadata names; a class carrying either one reaches
    /// GetClassDetails, which then checks for each attribute separately.
    /// </summary>
    public static readonly string[] Attributes = {
        "Platform.DependencyInjection.GenerateDisposableAttribute",
        "Platform.DependencyInjection.GenerateAsyncDisposableAttribute"
    };

    /// <summary>
    /// Compared against AttributeClass.ToString(), so it must be the full namespace-qualified name;
    /// a match sets ImplementDisposable.
    /// </summary>
    public const string GenerateDisposableAttributeName = "Platform.DependencyInjection.GenerateDisposableAttribute";
    public const string GenerateAsyncDisposableAttribute = "Platform.DependencyInjection.GenerateAsyncDisposableAttribute";

    /// <summary>
    /// Initializes the generator.
    /// </summary>
    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        // Collect gathers all details into one array so that Distinct can drop equal records, and
        // SelectMany hands them back one at a time; a class reported more than once therefore
        // yields one AddSource call instead of two with the same hint name.
        var provider = context.SyntaxProvider.ForAttributesWithMetadataNames<DisposableClassDetails>(
            Attributes, SyntaxExtensions.IsPartialClass, GetClassDetails)
            .Collect()
            .SelectMany((o, _) => o.Distinct());

        // Execute runs once per distinct details value, so the number of generated files equals
        // the number of distinct classes, not the number of attribute matches.
        context.RegisterSourceOutput(provider, Execute);
    }

    /// <summary>
    /// The casts hold only for nodes that declare a named type; any other node would throw
    /// InvalidCastException here.
    /// </summary>
    private static DisposableClassDetails GetClassDetails(GeneratorAttributeSyntaxContext context, CancellationToken cancellationToken)
    {
        var declarationSyntax = (BaseTypeDeclarationSyntax)context.TargetNode;
        var symbol = (INamedTypeSymbol)context.TargetSymbol;
        var sm = context.SemanticModel;

        var name = symbol.Name;
        var namespaceName = declarationSyntax.GetNamespace();
        // Both flags are read from the symbol rather than from the attribute that triggered this
        // call, so a class with both attributes yields identical details whichever attribute
        // matched, which is what lets Distinct merge them.
        var implementDisposable = symbol.GetAllAttributes().Any(a => a.AttributeClass?.ToString() == GenerateDisposableAttributeName);
        var implementAsyncDisposable = symbol.GetAllAttributes().Any(a => a.AttributeClass?.ToString() == GenerateAsyncDisposableAttribute);
        // Definition strips the namespace and its dot from the display string: for
        // MyApp.Services.Cache<T> with namespace MyApp.Services, Substring(15) leaves Cache<T>, so
        // type parameters reach the partial class header.
        return new(name, namespaceName, symbol.ToString().Substring(namespaceName.Length + 1), implementDisposable, implementAsyncDisposable);
    }

    /// <summary>
    /// Returns a FormattableString so that CodegenCS evaluates the Symbols.IF blocks when it writes
    /// the text. Tracked objects live in a HashSet, so an instance added twice is disposed once.
    /// AddDisposable ignores null and anything that is neither IDisposable nor IAsyncDisposable.
    /// ReplaceDisposable disposes and untracks the old object, then tracks the new one and returns
    /// it.
    /// </summary>
    private static FormattableString GenerateCode(DisposableClassDetails item)
    {
        var interfaces = new List<string>();
        // The sync Dispose() calls Dispose(true), which runs OnDisposeManaged and then disposes
        // and drops only the tracked IDisposable objects; objects that are only IAsyncDisposable
        // stay in the set.
        if (item.ImplementDisposable)
            interfaces.Add("IDisposable");
        // DisposeAsync runs OnDisposeAsync, awaits tracked IAsyncDisposable objects, removes them,
        // and only then calls Dispose on what remains, so an object implementing both interfaces
        // is released once, asynchronously; without a sync Dispose it also calls Dispose(false),
        // which runs OnDisposeUnmanaged.
        if (item.ImplementAsyncDisposable)
            interfaces.Add("IAsyncDisposable");

        // Symbols.IF and ENDIF are handled by CodegenCS and drop the enclosed block when the flag
        // is false; the async block uses Disposables and Dispose(bool), which are always written.
        return $$"""
             using System;
             using System.Collections.Generic;
             using System.Threading.Tasks;

             namespace {{item.Namespace}};

             partial class {{item.Definition}} : {{string.Join(", ", interfaces)}}
             {
                 [global::System.CodeDom.Compiler.GeneratedCode("{{typeof(DisposableGenerator).FullName}}", "{{typeof(DisposableGenerator).Assembly.GetName().Version}}")]
                 private HashSet<object> Disposables = new();

                 [global::System.CodeDom.Compiler.GeneratedCode("{{typeof(DisposableGenerator).FullName}}", "{{typeof(DisposableGenerator).Assembly.GetName().Version}}")]
                 [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                 public void AddDisposable(object? disposable)
                 {
                     if (disposable is IDisposable or IAsyncDisposable)
                         Disposables.Add(disposable);
                 }   

                 [global::System.CodeDom.Compiler.GeneratedCode("{{typeof(DisposableGenerator).FullName}}", "{{typeof(DisposableGenerator).Assembly.GetName().Version}}")]
                 [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                 public IDisposable? ReplaceDisposable(IDisposable? oldDisposable, IDisposable? newDisposable)
                 {
                     if (oldDisposable != null)
                     {
                         oldDisposable.Dispose();
                         Disposables.Remove(oldDisposable);
                     }

                     if (newDisposable != null)
                         Disposables.Add(newDisposable);

                     return newDisposable;
                 }
                 {{Symbols.IF(item.ImplementDisposable)}}
                 [global::System.CodeDom.Compiler.GeneratedCode("{{typeof(DisposableGenerator).FullName}}", "{{typeof(DisposableGenerator).Assembly.GetName().Version}}")]
                 [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                 public void Dispose()
                 {
                     // dispose managed resources
                     Dispose(true);

                     // suppress finalization
                     GC.SuppressFinalize(this);
                 }
                 {{Symbols.ENDIF}}

                 [global::System.CodeDom.Compiler.GeneratedCode("{{typeof(DisposableGenerator).FullName}}", "{{typeof(DisposableGenerator).Assembly.GetName().Version}}")]
                 [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                 private void Dispose(bool disposing)
                 {
                     if (disposing) OnDisposeManaged();
                     else OnDisposeUnmanaged();

                     if (disposing)
                     {
                         foreach (var item in Disposables)
                             if( item is IDisposable disposable )
                                 disposable.Dispose();
                         Disposables.RemoveWhere(disposable => disposable is IDisposable);
                     }
                 }

                 [global::System.CodeDom.Compiler.GeneratedCode("{{typeof(DisposableGenerator).FullName}}", "{{typeof(DisposableGenerator).Assembly.GetName().Version}}")]
                 [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                 protected virtual void OnDisposeManaged()
                 {
                 }

                 [global::System.CodeDom.Compiler.GeneratedCode("{{typeof(DisposableGenerator).FullName}}", "{{typeof(DisposableGenerator).Assembly.GetName().Version}}")]
                 [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                 protected virtual void OnDisposeUnmanaged()
                 {
                 }

                 {{Symbols.IF(item.ImplementAsyncDisposable)}}
                 /// <summary>
                 /// Usage sample:
                 /// ReplaceAsyncDisposable( disposable, disposable => Interlocked.Exchange(ref currentDisposable, disposable) )
                 /// </summary>
                 [global::System.CodeDom.Compiler.GeneratedCode("{{typeof(DisposableGenerator).FullName}}", "{{typeof(DisposableGenerator).Assembly.GetName().Version}}")]
                 [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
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

                 [global::System.CodeDom.Compiler.GeneratedCode("{{typeof(DisposableGenerator).FullName}}", "{{typeof(DisposableGenerator).Assembly.GetName().Version}}")]
                 [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                 public async ValueTask DisposeAsync()
                 {
                     await DisposeAsyncCore().ConfigureAwait(false);
                     {{Symbols.IF(!item.ImplementDisposable)}}            
                     Dispose(false);
                     {{Symbols.ENDIF}}                        
                     // Suppress finalization.
                     GC.SuppressFinalize(this);
                 }

                 [global::System.CodeDom.Compiler.GeneratedCode("{{typeof(DisposableGenerator).FullName}}", "{{typeof(DisposableGenerator).Assembly.GetName().Version}}")]
                 [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                 protected async ValueTask DisposeAsyncCore()
                 {
                     await OnDisposeAsync().ConfigureAwait(false);

                     foreach (var item in Disposables)
                         if( item is IAsyncDisposable disposable )
                             await disposable.DisposeAsync();

                     Disposables.RemoveWhere(disposable => disposable is IAsyncDisposable);

                     foreach (var item in Disposables) 
                         if( item is IDisposable disposable )
                             disposable.Dispose();

                     Disposables.RemoveWhere(disposable => disposable is IDisposable);
                 }

                 [global::System.CodeDom.Compiler.GeneratedCode("{{typeof(DisposableGenerator).FullName}}", "{{typeof(DisposableGenerator).Assembly.GetName().Version}}")]
                 [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                 protected virtual ValueTask OnDisposeAsync()
                     => ValueTask.CompletedTask;
                 {{Symbols.ENDIF}}
             }
             """;
    }

    /// <summary>
    /// Generate the code.
    /// </summary>
    private static void Execute(SourceProductionContext context, DisposableClassDetails item)
    {
        // If generation was cancelled, this throws OperationCanceledException before any text is
        // rendered.
        context.CancellationToken.ThrowIfCancellationRequested();
        // The writer expands the interpolated template, including the Symbols.IF blocks, and its
        // text is read by GetContents before the using declaration disposes it.
        using var w = new CodegenTextWriter();
        w.Write(GenerateCode(item));
        // The namespace keeps the hint name unique when two marked classes share a name.
        context.AddSource($"{item.Namespace}.{item.Name}.Disposable.g.cs", SourceText.From(w.GetContents(), Encoding.UTF8, SourceHashAlgorithm.Sha1));
    }

    /// <summary>
    /// Holds only strings and bools, so record equality compares it by value; Distinct and the
    /// incremental cache use that equality to recognise an unchanged class.
    /// </summary>
    private readonly record struct DisposableClassDetails
    {
        /// <summary>
        /// The simple type name, used only to build the hint name.
        /// </summary>
        public readonly string Name;
        public readonly string Namespace;
        /// <summary>
        /// The type name as it is written after partial class, including type parameters.
        /// </summary>
        public readonly string Definition;
        public readonly bool ImplementDisposable;
        public readonly bool ImplementAsyncDisposable;

        public DisposableClassDetails(string name, string @namespace, string definition, bool implementDisposable, bool implementAsyncDisposable)
        {
            Name = name;
            Namespace = @namespace;
            Definition = definition;
            ImplementDisposable = implementDisposable;
            ImplementAsyncDisposable = implementAsyncDisposable;
        }
    }
}
