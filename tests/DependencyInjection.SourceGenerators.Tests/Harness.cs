/*
 * Builds in-memory compilations from the implicit usings plus one Sample.cs tree, against every
 * assembly the test process runs with. It runs generators and analyzers over them, then emits and
 * loads the result for reflection. Tests call Compile, then Generate, then AssertCompiles or Load,
 * and tests in this assembly run one at a time.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Diagnostics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DependencyInjection.SourceGenerators.Tests;

/// <summary>
/// Compiles small sources in memory, runs the 064 generators over them as the build does, and
/// loads the result.
/// </summary>
static class Harness
{
    // The SDK's implicit usings, which every project of the solution has on.
    const string ImplicitUsings = """
        global using System;
        global using System.Collections.Generic;
        global using System.IO;
        global using System.Linq;
        global using System.Net.Http;
        global using System.Threading;
        global using System.Threading.Tasks;
        """;

    /// <summary>
    /// TRUSTED_PLATFORM_ASSEMBLIES lists the file paths of the assemblies the runtime was started
    /// with. This lets samples use Avalonia and the platform attributes without naming references.
    /// </summary>
    static readonly MetadataReference[] References = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!)
        .Split(Path.PathSeparator)
        .Select(path => (MetadataReference)MetadataReference.CreateFromFile(path))
        .ToArray();

    public static CSharpCompilation Compile(string source, string assemblyName = "Sample", params MetadataReference[] references)
        => CSharpCompilation.Create(
            assemblyName,
            [CSharpSyntaxTree.ParseText(ImplicitUsings), CSharpSyntaxTree.ParseText(source, path: "Sample.cs")],
            References.Concat(references),
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, nullableContextOptions: NullableContextOptions.Enable));

    /// <summary>
    /// Runs the generator; the updated compilation holds its output.
    /// </summary>
    public static (Compilation Compilation, GeneratorDriverRunResult Run) Generate(Compilation compilation, params IIncrementalGenerator[] generators)
    {
        // The returned driver holds the run result. The diagnostics output is dropped because
        // generator diagnostics also appear in that result.
        var driver = CSharpGeneratorDriver.Create(generators)
            .RunGeneratorsAndUpdateCompilation(compilation, out var updated, out _);
        return (updated, driver.GetRunResult());
    }

    /// <summary>
    /// Fails with the errors when the compilation, generated text included, does not compile.
    /// </summary>
    public static void AssertCompiles(Compilation compilation, GeneratorDriverRunResult? run = null)
    {
        // Roslyn reports a generator that throws only as a warning, so its exceptions are taken
        // from the run result and counted with the errors.
        var errors = compilation.GetDiagnostics()
            .Where(d => d.Severity == DiagnosticSeverity.Error)
            .Concat<object>(run?.Results.Select(r => r.Exception).OfType<Exception>() ?? [])
            .ToList();
        // The trees after the first two are the generated ones, so a failure message also shows
        // the generated code.
        Assert.True(errors.Count == 0, string.Join(Environment.NewLine, errors.Concat(compilation.SyntaxTrees.Skip(2))));
    }

    public static string Generated(GeneratorDriverRunResult run)
        => string.Join(Environment.NewLine, run.GeneratedTrees.Select(t => t.ToString()));

    public static ImmutableArray<Diagnostic> Analyze(Compilation compilation, params DiagnosticAnalyzer[] analyzers)
        => compilation.WithAnalyzers([.. analyzers]).GetAnalyzerDiagnosticsAsync().Result;

    /// <summary>
    /// Emits the compilations (references first) into one load context and returns the last.
    /// </summary>
    public static Assembly Load(params Compilation[] compilations)
    {
        // A new context per call lets each test load its own assembly named Sample without
        // clashing with earlier ones.
        var context = new SampleLoadContext();
        Assembly? assembly = null;
        foreach (var compilation in compilations)
        {
            AssertCompiles(compilation);
            using var stream = new MemoryStream();
            Assert.True(compilation.Emit(stream).Success);
            stream.Position = 0;
            assembly = context.LoadFromStream(stream);
        }
        return assembly!;
    }

    /// <summary>
    /// Calls a public static method chosen by name and argument count; Single fails if several
    /// overloads share that count.
    /// </summary>
    public static object? Invoke(Assembly assembly, string type, string method, params object?[] arguments)
        => assembly.GetType(type, true)!.GetMethods().Single(m => m.Name == method && m.GetParameters().Length == arguments.Length)
            .Invoke(null, arguments);

    sealed class SampleLoadContext : AssemblyLoadContext
    {
        /// <summary>
        /// Assemblies lists what this context has already loaded, so a later compilation resolves
        /// its references to the ones emitted before it. Returning null falls back to the default
        /// context.
        /// </summary>
        protected override Assembly? Load(AssemblyName name)
            => Assemblies.FirstOrDefault(a => a.GetName().Name == name.Name);
    }
}
