/*
 * Syntax predicates and pipeline helpers for incremental generators. The node tests look only at
 * declaration kind and written modifiers, never at semantics, so they are cheap enough to serve as
 * the predicate of ForAttributeWithMetadataName; their cancellation token is accepted but unused.
 * ForAttributesWithMetadataNames merges several attribute providers into one. GetNamespace
 * recovers a type's containing namespace from syntax alone.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Platform.DependencyInjection.SourceGenerators
{
    public static class SyntaxExtensions
    {
        public static bool IsEnum(
            this SyntaxNode node,
            CancellationToken cancellationToken = default)
        {
            return node is EnumDeclarationSyntax;
        }

        public static bool IsPartialClass(
            this SyntaxNode node,
            CancellationToken cancellationToken = default)
        {
            // Only this declaration's modifiers are checked, so a class that is abstract in
            // another partial part still counts as non-abstract in the test below.
            return node is ClassDeclarationSyntax classDeclaration &&
                   classDeclaration.Modifiers.Any(m => m.IsKind(SyntaxKind.PartialKeyword));
        }

        public static bool IsNonAbstractPartialClass(
            this SyntaxNode node,
            CancellationToken cancellationToken = default)
        {
            return node is ClassDeclarationSyntax classDeclaration &&
                classDeclaration.Modifiers.Any(m => m.IsKind(SyntaxKind.PartialKeyword)) &&
                !classDeclaration.Modifiers.Any(m => m.IsKind(SyntaxKind.AbstractKeyword));
        }

        public static bool IsNonAbstractClass(
            this SyntaxNode node,
            CancellationToken cancellationToken = default)
        {
            return node is ClassDeclarationSyntax classDeclaration &&
                !classDeclaration.Modifiers.Any(m => m.IsKind(SyntaxKind.AbstractKeyword));
        }

        /// <summary>
        /// Builds one provider per name and merges them step by step: each step collects both sides
        /// into arrays, combines them and flattens them back into items. The result holds the first
        /// name's matches, then the second's, and so on. A type carrying two of the attributes
        /// appears once for each. The names array must not be empty, since First throws otherwise.
        /// </summary>
        public static IncrementalValuesProvider<T> ForAttributesWithMetadataNames<T>(
            this SyntaxValueProvider provider,
            string[] names,
            Func<SyntaxNode, CancellationToken, bool> predicate,
            Func<GeneratorAttributeSyntaxContext, CancellationToken, T> transform)
        {
            var attributeProvider = provider.ForAttributeWithMetadataName(
                names.First(),
                predicate,
                transform
            );

            foreach (var name in names.Skip(1))
            {
                var nextAttributeProvider = provider.ForAttributeWithMetadataName(
                    name,
                    predicate,
                    transform
                );

                // Because each step collects everything, a change under any one name reruns the
                // concatenation for all of them.
                attributeProvider = attributeProvider
                    .Collect()
                    .Combine(nextAttributeProvider.Collect())
                    .SelectMany((x, _) => x.Left.Concat(x.Right));
            }

            return attributeProvider;
        }

        public static string GetNamespace(this BaseTypeDeclarationSyntax syntax)
        {
            // If we don't have a namespace at all we'll return an empty string
            // This accounts for the "default namespace" case
            string nameSpace = string.Empty;

            // Get the containing syntax node for the type declaration
            // (could be a nested type, for example)
            SyntaxNode? potentialNamespaceParent = syntax.Parent;

            // Keep moving "out" of nested classes etc until we get to a namespace
            // or until we run out of parents
            while (potentialNamespaceParent != null
                   && potentialNamespaceParent is not NamespaceDeclarationSyntax
                   && potentialNamespaceParent is not FileScopedNamespaceDeclarationSyntax)
            {
                potentialNamespaceParent = potentialNamespaceParent.Parent;
            }

            if (potentialNamespaceParent is BaseNamespaceDeclarationSyntax namespaceParent)
            {
                nameSpace = namespaceParent.Name.ToString();

                // Walks outward through enclosing block namespaces, prefixing each name. For
                // namespace A { namespace B.C { class X {} } }, "B.C" becomes "A.B.C".
                while (true)
                {
                    if (namespaceParent.Parent is not NamespaceDeclarationSyntax parent)
                    {
                        break;
                    }

                    nameSpace = $"{parent.Name}.{nameSpace}";
                    namespaceParent = parent;
                }
            }

            return nameSpace;
        }
    }
}
