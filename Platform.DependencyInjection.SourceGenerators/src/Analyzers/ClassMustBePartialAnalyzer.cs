/*
 * Flags class declarations that lack the partial modifier when their type carries one of the
 * listed source-generating attributes. Initialize registers AnalyzeSymbol for every named type.
 * AnalyzeSymbol first filters types by attribute, then checks each class declaration of the type
 * on its own. Each diagnostic is placed on the class identifier, which is where the code fixers
 * start their search for the class to edit.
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
    public class ClassMustBePartialAnalyzer : DiagnosticAnalyzer
    {
        /// <summary>
        /// Attribute names are matched by prefix against the attribute's string form; the backtick
        /// suffix marks generic arity and is left out of the match.
        /// </summary>
        public static string[] Attributes = new string[] {
            "Platform.DependencyInjection.GenerateDisposableAttribute",
            "Platform.DependencyInjection.GenerateAsyncDisposableAttribute",
            "Platform.DependencyInjection.GenerateServiceAttribute",
            "Platform.DependencyInjection.GenerateScopeServiceAttribute",
            "Platform.DependencyInjection.GenerateObservableAttribute",
            "Platform.DependencyInjection.GenerateObservablePropertyAttribute`1",
            "Platform.DependencyInjection.GenerateRegistrationsAttribute",
            "Platform.DependencyInjection.GenerateAvaloniaDataContextAttribute`1",
            "Platform.DependencyInjection.GenerateAvaloniaDataContextAttribute`2",
            "Platform.DependencyInjection.GenerateAvaloniaPropertiesAttribute",
            "Platform.DependencyInjection.GenerateAvaloniaStyledPropertyAttribute`2",
            "Platform.DependencyInjection.GenerateAvaloniaAttachedPropertyAttribute`2",
            "Platform.DependencyInjection.GenerateAvaloniaDirectPropertyAttribute`1",
            "Platform.DependencyInjection.GenerateAvaloniaDirectOwnerPropertyAttribute`2",
            "Platform.DependencyInjection.GenerateAvaloniaRoutedEventAttribute`1"
        };


        public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics { get; } =
            ImmutableArray.Create(DiagnosticDescriptors.SourceGeneratingClassMustBePartial);

        public override void Initialize(AnalysisContext context)
        {
            // Generated code is neither analyzed nor reported, so classes emitted by the source
            // generators raise no errors here.
            context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
            // AnalyzeSymbol may run on several threads at once; it keeps no state and only reads
            // Attributes.
            context.EnableConcurrentExecution();
            context.RegisterSymbolAction(AnalyzeSymbol, SymbolKind.NamedType);
        }

        private static void AnalyzeSymbol(SymbolAnalysisContext context)
        {
            var namedTypeSymbol = (INamedTypeSymbol) context.Symbol;
            // Split('`')[0] drops the arity suffix, so the "`1" and "`2" forms of
            // GenerateAvaloniaDataContextAttribute reduce to the same prefix, while names without
            // a backtick stay whole. Types with no matching attribute are left alone.
            if (!namedTypeSymbol.GetAttributes().Any(a => Attributes.Any(b => a.ToString().StartsWith(b.Split('`')[0]))))
            {
                return;
            }

            foreach (var syntaxReference in namedTypeSymbol.DeclaringSyntaxReferences)
            {
                // A partial type has one reference per declaration, and each is checked
                // separately, so every non-partial part gets its own error. Struct, record and
                // interface declarations are skipped.
                if (!(syntaxReference.GetSyntax() is ClassDeclarationSyntax classDeclaration))
                    continue;

                if (!classDeclaration.IsPartialClass())
                {
                    var diag = Diagnostic.Create(DiagnosticDescriptors.SourceGeneratingClassMustBePartial,
                        classDeclaration.Identifier.GetLocation(),
                        namedTypeSymbol.Name);

                    context.ReportDiagnostic(diag);
                }
            }
        }
    }
}
