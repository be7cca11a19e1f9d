/*
 * Reports a diagnostic on every class declaration of a type marked with the GenerateRegistrations
 * attribute when that declaration fails the IsPartialClass check. Roslyn calls AnalyzeSymbol once
 * per named type, possibly concurrently. The attribute is matched by its full name before any
 * syntax is read.
 */
using Platform.DependencyInjection.SourceGenerators.Descriptors;
using System.Collections.Immutable;
using System.Linq;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;

namespace Platform.DependencyInjection.SourceGenerators.Analyzers; 

#region Using Directives

#endregion

/// <summary>
/// Registered for C# only; the single supported descriptor must cover every diagnostic that
/// AnalyzeSymbol reports.
/// </summary>
[DiagnosticAnalyzer(LanguageNames.CSharp)]
public class DisposableGeneratorAnalyzer : DiagnosticAnalyzer
{
    private const string Attribute = "Platform.DependencyInjection.GenerateDisposableAttribute";

    public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics { get; } =
    [
        // The class must be partial
        DiagnosticDescriptors.GeneratorClassMustBePartial,
    ];

    public override void Initialize(AnalysisContext context)
    {
        // Generated sources are skipped, so only hand-written declarations can trigger the
        // diagnostic.
        context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
        context.EnableConcurrentExecution();
        context.RegisterSymbolAction(AnalyzeSymbol, SymbolKind.NamedType);
    }

    private static void AnalyzeSymbol(SymbolAnalysisContext context)
    {
        var namedTypeSymbol = (INamedTypeSymbol)context.Symbol;

        // Matches the attribute class's fully qualified display string; an unresolved attribute
        // class yields null and never matches.
        if (!namedTypeSymbol.GetAttributes().Any(a => a.AttributeClass?.ToString() == Attribute))
        {
            return;
        }

        foreach (var reference in namedTypeSymbol.DeclaringSyntaxReferences)
        {
            // A partial type can have several declarations, and each is checked separately; record
            // and struct declarations are not ClassDeclarationSyntax and are skipped.
            if (reference.GetSyntax() is not ClassDeclarationSyntax classNode)
            {
                continue;
            }

            if (!classNode.IsPartialClass())
            {
                // The type name and attribute name become the message arguments, and the location
                // is the class identifier.
                context.ReportDiagnostic(Diagnostic.Create(DiagnosticDescriptors.GeneratorClassMustBePartial,
                    classNode.Identifier.GetLocation(), namedTypeSymbol.Name, Attribute));
            }
        }
    }
}
