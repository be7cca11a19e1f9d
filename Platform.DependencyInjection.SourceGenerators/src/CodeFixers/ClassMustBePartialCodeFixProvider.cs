/*
 * Offers a quick fix for PLAT001 that inserts the partial keyword into the flagged class
 * declaration. RegisterCodeFixesAsync only registers one action per matching diagnostic. The
 * document is edited later, when the action runs AddPartialKeywordAsync. That method locates the
 * class through FindClassDeclaration and swaps the edited class into a new syntax root.
 */
using Platform.DependencyInjection.SourceGenerators.Descriptors;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Platform.DependencyInjection.SourceGenerators.CodeFixers
{
    [ExportCodeFixProviderAttribute(LanguageNames.CSharp)]
    public class ClassMustBePartialCodeFixProvider : CodeFixProvider
    {
        public override ImmutableArray<string> FixableDiagnosticIds { get; } =
            ImmutableArray.Create(DiagnosticDescriptors.SourceGeneratingClassMustBePartial.Id);

        public override FixAllProvider GetFixAllProvider()
        {
            // Allow the user to fix (make partial) all attributed classes in document, project or solution
            return WellKnownFixAllProviders.BatchFixer;
        }

        public override Task RegisterCodeFixesAsync(CodeFixContext context)
        {
            foreach (var diagnostic in context.Diagnostics)
            {
                if (diagnostic.Id == DiagnosticDescriptors.SourceGeneratingClassMustBePartial.Id)
                {
                    string title = DiagnosticDescriptors.SourceGeneratingClassMustBePartial.Title.ToString();

                    // The title doubles as the equivalence key, which BatchFixer uses to group the
                    // same fix across many diagnostics.
                    var action = CodeAction.Create(
                        title,
                        token => AddPartialKeywordAsync(context, diagnostic, token),
                        title);

                    context.RegisterCodeFix(action,  diagnostic);
                }
            }

            return Task.CompletedTask;
        }

        private static async Task<Document> AddPartialKeywordAsync(
            CodeFixContext context, Diagnostic makePartial, CancellationToken cancellationToken)
        {
            // With no syntax root the unchanged document is returned, so the action changes
            // nothing.
            var root = await context.Document.GetSyntaxRootAsync(cancellationToken);
            if (root == null)
            {
                return context.Document;
            }

            var classDeclaration = FindClassDeclaration(makePartial, root);

            // AddModifiers appends after existing modifiers: "public class Foo" becomes "public
            // partial class Foo".
            var classWithPartialModifier = classDeclaration.AddModifiers(
                                               SyntaxFactory.Token(SyntaxKind.PartialKeyword));
            // Syntax trees are immutable, so ReplaceNode yields a new root, and the returned
            // document carries that root.
            var newRoot = root.ReplaceNode(classDeclaration, classWithPartialModifier);
            return context.Document.WithSyntaxRoot(newRoot);
        }

        private static ClassDeclarationSyntax FindClassDeclaration(Diagnostic makePartial, SyntaxNode root)
        {
            var span = makePartial.Location.SourceSpan;
            // The diagnostic span starts at the class identifier, whose parent is the class
            // declaration itself. For a nested class this selects the inner class, not the outer
            // one.
            var node = root.FindToken(span.Start).Parent;
            if (node == null)
                return default(ClassDeclarationSyntax);

            return node.AncestorsAndSelf(ascendOutOfTrivia: true)
                .OfType<ClassDeclarationSyntax>().First();
        }
    }
}
