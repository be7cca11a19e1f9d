/*
 * Offers a quick fix for PLAT002 that adds a GenerateDisposable attribute to the flagged class.
 * Registration and editing are split: RegisterCodeFixesAsync only queues one action per PLAT002
 * diagnostic. AddGenerateDisposableAttributeAsync later finds the class from the diagnostic's
 * location and swaps the attributed copy into a new syntax root.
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
    public class ClassMustHaveAddDisposableMethodCodeFixProvider : CodeFixProvider
    {
        public override ImmutableArray<string> FixableDiagnosticIds { get; } =
            ImmutableArray.Create(DiagnosticDescriptors.SourceGeneratingClassMustHaveAddDisposableMethod.Id);

        public override FixAllProvider GetFixAllProvider()
        {
            // Allow the user to fix all attributed classes in document, project or solution
            return WellKnownFixAllProviders.BatchFixer;
        }

        public override Task RegisterCodeFixesAsync(CodeFixContext context)
        {
            foreach (var diagnostic in context.Diagnostics)
            {
                if (diagnostic.Id == DiagnosticDescriptors.SourceGeneratingClassMustHaveAddDisposableMethod.Id)
                {
                    string title = DiagnosticDescriptors.SourceGeneratingClassMustHaveAddDisposableMethod.Title.ToString();

                    // The title is also the equivalence key, which lets the batch fixer apply this
                    // action to every PLAT002 in the chosen scope.
                    var action = CodeAction.Create(
                        title,
                        token => AddGenerateDisposableAttributeAsync(context, diagnostic, token),
                        title);

                    context.RegisterCodeFix(action,  diagnostic);
                }
            }

            return Task.CompletedTask;
        }

        private static async Task<Document> AddGenerateDisposableAttributeAsync(
            CodeFixContext context, Diagnostic diagnostic, CancellationToken cancellationToken)
        {
            var root = await context.Document.GetSyntaxRootAsync(cancellationToken);
            if (root == null)
            {
                return context.Document;
            }

            var classDeclaration = FindClassDeclaration(diagnostic, root);

            // The attribute is written by its short name without the Attribute suffix, so it binds
            // to GenerateDisposableAttribute only if that type's namespace is in scope in the
            // edited file.
            var attributeList =
                SyntaxFactory.AttributeList().AddAttributes(
                    SyntaxFactory.Attribute(
                        SyntaxFactory.IdentifierName("GenerateDisposable")));

            // AddAttributeLists appends a new bracketed list after any existing ones, so the class
            // gains a separate [GenerateDisposable] list rather than joining an existing one.
            var classWithDisposableAttribute = classDeclaration.AddAttributeLists(attributeList);

            var newRoot = root.ReplaceNode(classDeclaration, classWithDisposableAttribute);

            return context.Document.WithSyntaxRoot(newRoot);
        }

        private static ClassDeclarationSyntax FindClassDeclaration(Diagnostic diagnostic, SyntaxNode root)
        {
            var span = diagnostic.Location.SourceSpan;
            var node = root.FindToken(span.Start).Parent;
            if (node == null)
                return default(ClassDeclarationSyntax);

            // The nearest enclosing class declaration is taken; First throws if the located token
            // is not inside a class.
            return node.AncestorsAndSelf(ascendOutOfTrivia: true)
                       .OfType<ClassDeclarationSyntax>().First();
        }
    }
}
