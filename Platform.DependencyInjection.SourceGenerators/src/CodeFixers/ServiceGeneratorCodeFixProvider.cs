/*
 * Offers the same add-partial quick fix as ClassMustBePartialCodeFixProvider, through the same
 * chain of RegisterCodeFixesAsync, AddPartialKeywordAsync and FindClassDeclaration. It lists both
 * PLAT001 and PLAT002 as fixable, yet registers actions only for PLAT001 diagnostics.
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
    public class ServiceGeneratorCodeFixProvider : CodeFixProvider
    {
        /// <summary>
        /// Listing PLAT002 here makes the IDE pass those diagnostics to this provider as well; the
        /// loop below ignores them.
        /// </summary>
        public override ImmutableArray<string> FixableDiagnosticIds { get; } =
            ImmutableArray.Create(
                DiagnosticDescriptors.SourceGeneratingClassMustBePartial.Id,
                DiagnosticDescriptors.SourceGeneratingClassMustHaveAddDisposableMethod.Id);

        public override FixAllProvider GetFixAllProvider()
        {
            // Allow the user to fix (make partial) all attributed classes in document, project or solution
            return WellKnownFixAllProviders.BatchFixer;
        }

        public override Task RegisterCodeFixesAsync(CodeFixContext context)
        {
            foreach (var diagnostic in context.Diagnostics)
            {
                // Each PLAT001 diagnostic gets its own action bound to that diagnostic, so running
                // it edits only the class it was reported on.
                if (diagnostic.Id == DiagnosticDescriptors.SourceGeneratingClassMustBePartial.Id)
                {
                    string title = DiagnosticDescriptors.SourceGeneratingClassMustBePartial.Title.ToString();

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
            var root = await context.Document.GetSyntaxRootAsync(cancellationToken);
            if (root == null)
            {
                return context.Document;
            }

            var classDeclaration = FindClassDeclaration(makePartial, root);

            // The partial token is added last among the modifiers, so "internal sealed class A"
            // becomes "internal sealed partial class A".
            var classWithPartialModifier = classDeclaration.AddModifiers(
                                               SyntaxFactory.Token(SyntaxKind.PartialKeyword));
            // ReplaceNode matches by node identity, so classDeclaration must come from this same
            // root; FindClassDeclaration ensures that by searching it.
            var newRoot = root.ReplaceNode(classDeclaration, classWithPartialModifier);
            return context.Document.WithSyntaxRoot(newRoot);
        }

        private static ClassDeclarationSyntax FindClassDeclaration(Diagnostic makePartial, SyntaxNode root)
        {
            var span = makePartial.Location.SourceSpan;
            // FindToken at the span start lands on the class identifier token the analyzer
            // reported, and its parent is the class declaration. Ascending out of trivia covers
            // spans that fall inside trivia.
            var node = root.FindToken(span.Start).Parent;
            if (node == null)
                return default(ClassDeclarationSyntax);

            return node.AncestorsAndSelf(ascendOutOfTrivia: true)
                .OfType<ClassDeclarationSyntax>().First();
        }
    }
}
