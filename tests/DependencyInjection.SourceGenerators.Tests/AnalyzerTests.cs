/*
 * Checks the generator analyzers and code fixes on one-line samples. Each sample first runs
 * through the service and disposable generators, then the four analyzers inspect the result, and
 * only error ids count. Fixes are applied in an ad hoc workspace, and the fixed text must then
 * give no errors. A last theory reads attribute arguments by constructor parameter name.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.Diagnostics;
using Platform.DependencyInjection.SourceGenerators;
using Platform.DependencyInjection.SourceGenerators.Analyzers;
using Platform.DependencyInjection.SourceGenerators.CodeFixers;
using Platform.DependencyInjection.SourceGenerators.Generators;
using Xunit;

namespace DependencyInjection.SourceGenerators.Tests;

public class AnalyzerTests
{
    static readonly DiagnosticAnalyzer[] Analyzers =
    [
        new ClassMustBePartialAnalyzer(), new ClassMustHaveAddDisposableMethodAnalyzer(),
        new RegistrationGeneratorAnalyzer(), new DisposableGeneratorAnalyzer(),
    ];

    static string[] Errors(string source)
    {
        var (compilation, _) = Harness.Generate(Harness.Compile(source), new ServiceGenerator(), new DisposableGenerator());
        // The ids come back sorted, so the joined string in the test data does not depend on the
        // order the analyzers report in.
        return Harness.Analyze(compilation, Analyzers).Where(d => d.Severity == DiagnosticSeverity.Error).Select(d => d.Id).Order().ToArray();
    }

    [Theory]
    [InlineData("[GenerateRegistrations] public static class Module { }", "PDI001,PLAT001")]
    [InlineData("[GenerateDisposable] public class Owner { }", "PDI001,PLAT001")]
    [InlineData("[GenerateAvaloniaDataContext<object>] public class View { }", "PLAT001")]
    [InlineData("[GenerateScopeService<IDisposable>] public partial class Worker { }", "PLAT002")]
    [InlineData("[GenerateRegistrations] public static partial class Module { }", "")]
    [InlineData("[GenerateScopeService<IDisposable>][GenerateDisposable] public partial class Worker { }", "")]
    public void Classes_the_generators_cannot_extend_are_errors(string declaration, string ids)
    {
        Assert.Equal(ids, string.Join(",", Errors("using Platform.DependencyInjection; namespace Sample; " + declaration)));
    }

    [Theory]
    [InlineData(typeof(ClassMustBePartialCodeFixProvider), "[GenerateRegistrations] public static class Module { }", "public static partial class Module")]
    [InlineData(typeof(ServiceGeneratorCodeFixProvider), "[GenerateService<IDisposable>] class Worker { }", "partial class Worker")]
    [InlineData(typeof(DisposableGeneratorCodeFixProvider), "[GenerateDisposable] public class Owner { }", "public partial class Owner")]
    [InlineData(typeof(ClassMustHaveAddDisposableMethodCodeFixProvider), "[GenerateScopeService<IDisposable>] public partial class Worker { }", "[GenerateDisposable]")]
    public void Code_fixes_make_the_class_fit_its_generator(Type provider, string declaration, string expected)
    {
        var source = "using Platform.DependencyInjection; namespace Sample; " + declaration;
        var fixer = (CodeFixProvider)Activator.CreateInstance(provider)!;

        using var workspace = new AdhocWorkspace();
        var compilation = Harness.Compile(source);
        // The workspace project copies the sample compilation's options and references, so the
        // document sees the same assemblies and settings.
        var document = workspace.CurrentSolution
            .AddProject("Sample", "Sample", LanguageNames.CSharp)
            .WithCompilationOptions(compilation.Options)
            .AddMetadataReferences(compilation.References)
            .AddDocument("Sample.cs", source);

        // The fix is requested for the first diagnostic whose id this fixer declares it can fix.
        // The test expects exactly one code action with one ApplyChangesOperation.
        var diagnostic = Harness.Analyze(document.Project.GetCompilationAsync().Result!, Analyzers)
            .First(d => fixer.FixableDiagnosticIds.Contains(d.Id));
        var actions = new List<CodeAction>();
        fixer.RegisterCodeFixesAsync(new CodeFixContext(document, diagnostic, (action, _) => actions.Add(action), default)).Wait();
        var operation = actions.Single().GetOperationsAsync(default).Result.OfType<ApplyChangesOperation>().Single();

        var fixedText = operation.ChangedSolution.GetDocument(document.Id)!.GetTextAsync().Result.ToString();
        Assert.Contains(expected, fixedText);
        // Besides containing the expected text, the fixed source must give no errors when run
        // again through the generators and analyzers.
        Assert.Empty(Errors(fixedText));
    }

    [Theory]
    [InlineData("""[GenerateService<IDisposable>("Foo", true)]""", "Foo", "private", true)]
    [InlineData("""[GenerateService<IDisposable>(PropertyAccessibility.Protected | PropertyAccessibility.Static, "Bar")]""", "Bar", "protected static", false)]
    [InlineData("""[GenerateService<IDisposable>(isOptional: true)]""", null, "private", true)]
    public void Attribute_values_are_found_by_constructor_parameter_name(string attribute, string? name, string accessibility, bool isOptional)
    {
        var compilation = Harness.Compile("using Platform.DependencyInjection; namespace Sample; " + attribute + " partial class Worker { }");
        var data = compilation.GetTypeByMetadataName("Sample.Worker")!.GetAttributes().Single();

        Assert.Equal(name, data.GetAttributeValue<string?>("name", nameFilter: 1));
        // Without an accessibility argument, the given default private comes back. The Protected |
        // Static flags read as "protected static".
        Assert.Equal(accessibility, data.GetAttributeValue<string>("accessibility", nameFilter: 0, defaultValue: "private"));
        Assert.Equal(isOptional, data.GetAttributeValue<bool>("isOptional", 2));
    }
}
