/*
 * Offers a code fix that adds the partial modifier to a class flagged by a generator diagnostic.
 * RegisterCodeFixesAsync attaches one action per matching diagnostic, and when an action runs,
 * AddPartialKeywordAsync locates the enclosing class through FindClassDeclaration and returns a
 * new document whose syntax root has that class rewritten.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Platform.DependencyInjection.SourceGenerators.Descriptors;

namespace Platform.DependencyInjection.SourceGenerators.CodeFixers
{
	[ExportCodeFixProvider(LanguageNames.CSharp)]
	public class DisposableGeneratorCodeFixProvider : CodeFixProvider
	{
		public override ImmutableArray<string> FixableDiagnosticIds { get; } = 
			ImmutableArray.Create(DiagnosticDescriptors.GeneratorClassMustBePartial.Id);

		/// <summary>
		/// The batch fixer applies fixes that share one equivalence key together, so "fix all" can
		/// make every flagged class partial in one pass.
		/// </summary>
		public override FixAllProvider GetFixAllProvider ()
		{
			return WellKnownFixAllProviders.BatchFixer;
		}

		public override Task RegisterCodeFixesAsync (CodeFixContext context)
		{
			foreach (var diagnostic in context.Diagnostics)
			{
				if (diagnostic.Id == DiagnosticDescriptors.GeneratorClassMustBePartial.Id)
				{
					var message = DiagnosticDescriptors.GeneratorClassMustBePartial.Title.ToString();
					// Reusing the title as the equivalence key gives every action of this kind the
					// same key, which is what the batch fixer groups on.
					var makePartialAction = CodeAction.Create(message, 
							createChangedDocument : token => AddPartialKeywordAsync(context, diagnostic, token),
							equivalenceKey : message);
					context.RegisterCodeFix(makePartialAction, diagnostic);
				}
			}
			return Task.CompletedTask;
		}

		private static async Task<Document> AddPartialKeywordAsync (CodeFixContext context, 
			Diagnostic makePartial, CancellationToken cancellationToken)
		{
			var root = await context.Document.GetSyntaxRootAsync(cancellationToken);
			
			// With no syntax tree the original document is returned, so the fix changes nothing.
			if (root == null)
				return context.Document;
			
			var classDeclarationSyntax = FindClassDeclaration(makePartial, root);
			var partialKeyword = SyntaxFactory.Token(SyntaxKind.PartialKeyword);
			var newClass = classDeclarationSyntax.AddModifiers(partialKeyword);
			// Syntax trees and documents are immutable, so the fix builds a new root with the
			// modified class swapped in and hands back a new document.
			var newRoot = root.ReplaceNode(classDeclarationSyntax, newClass);
			var newDocument = context.Document.WithSyntaxRoot(newRoot);
			return newDocument;
		}

		private static ClassDeclarationSyntax FindClassDeclaration (Diagnostic makePartial, SyntaxNode root)
		{
			var diagnosticSpan = makePartial.Location.SourceSpan;
			// Starts from the token at the diagnostic's start and walks outward; the nearest class
			// declaration, possibly the node itself, is chosen, and First throws if no class
			// encloses the token.
			var node = root.FindToken(diagnosticSpan.Start).Parent;
			
			if (node == null)
				return null;
			
			var classDeclarations = node.AncestorsAndSelf().OfType<ClassDeclarationSyntax>();
			return classDeclarations.First();
		}
	}
}
