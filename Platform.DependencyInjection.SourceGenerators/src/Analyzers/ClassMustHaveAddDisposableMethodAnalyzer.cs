/*
 * Requires types marked with the scope-service attribute to have a member named AddDisposable, and
 * reports PLAT002 on each class declaration of such a type otherwise. The first check keeps types
 * with either listed attribute, but only the second entry, read by index, leads to a report.
 */
using Platform.DependencyInjection.SourceGenerators.Descriptors;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;

namespace Platform.DependencyInjection.SourceGenerators.Analyzers
{
    [DiagnosticAnalyzer(LanguageNames.CSharp)]
    public class ClassMustHaveAddDisposableMethodAnalyzer : DiagnosticAnalyzer
    {
        public static string[] Attributes = new string[] {
            "Platform.DependencyInjection.GenerateServiceAttribute",
            "Platform.DependencyInjection.GenerateScopeServiceAttribute"
        };


        public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics { get; } =
            ImmutableArray.Create(
                DiagnosticDescriptors.SourceGeneratingClassMustBePartial,
                DiagnosticDescriptors.SourceGeneratingClassMustHaveAddDisposableMethod);

        public override void Initialize(AnalysisContext context)
        {
            context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
            context.EnableConcurrentExecution();
            context.RegisterSymbolAction(AnalyzeSymbol, SymbolKind.NamedType);
        }

        private static void AnalyzeSymbol(SymbolAnalysisContext context)
        {
            var namedTypeSymbol = (INamedTypeSymbol) context.Symbol;
            // Unlike ClassMustBePartialAnalyzer, names are matched by plain StartsWith without
            // stripping a backtick suffix; neither listed name has one.
            if (!namedTypeSymbol.GetAttributes().Any(a => Attributes.Any(b => a.ToString().StartsWith(b))))
            {
                return;
            }

            foreach (var syntaxReference in namedTypeSymbol.DeclaringSyntaxReferences)
            {
                // The check sits inside the loop, so a type split over two class declarations gets
                // two reports.
                if (!(syntaxReference.GetSyntax() is ClassDeclarationSyntax classDeclaration))
                    continue;


                // Attributes[1] is the scope-service name, so reordering the array changes which
                // attribute triggers the check.
                if (namedTypeSymbol.GetAttributes().Any(a => a.ToString().StartsWith(Attributes[1])))
                {
                    // MemberNames holds names only, so a member of any kind or signature named
                    // AddDisposable satisfies the check.
                    if (!namedTypeSymbol.MemberNames.Any(n => n == "AddDisposable"))
                    {
                        var diag = Diagnostic.Create(DiagnosticDescriptors.SourceGeneratingClassMustHaveAddDisposableMethod,
                            classDeclaration.Identifier.GetLocation(),
                            namedTypeSymbol.Name);

                        context.ReportDiagnostic(diag);
                    }
                }
            }
        }
    }
}
