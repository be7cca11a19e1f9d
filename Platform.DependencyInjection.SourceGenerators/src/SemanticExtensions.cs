/*
 * Symbol helpers for finding attributes and naming types in emitted code. Attribute lookups
 * compare the attribute class's display string with the given names. A name containing a backtick,
 * such as A.Foo`1, is matched by the prefix before it, so any generic instance of that attribute
 * is found. Some lookups stay on the type itself, others also walk the base type chain
 * recursively, and GetAllTypesWithAttribute walks a namespace tree. ToFullName and
 * ToGenericTypeOfDefinitionString produce global::-qualified text for generated source.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;

namespace Platform.DependencyInjection.SourceGenerators
{
    internal static class SemanticExtensions
    {
        public static string? ToGenericTypeOfDefinitionString(this INamedTypeSymbol? symbol)
        {
            if (symbol is null)
            {
                return null;
            }

            // A closed generic, e.g. IFoo<Bar>, keeps its type arguments.
            if (!symbol.IsGenericType
                || !symbol.IsUnboundGenericType && symbol.TypeArguments.Any(t => t.TypeKind != TypeKind.TypeParameter))
            {
                return symbol.ToFullName();
            }

            var fullTypeName = symbol.ToFullName();

            var open = fullTypeName.IndexOf("<");

            if (open == -1)
            {
                return fullTypeName;
            }

            var genericTypeName = fullTypeName.Substring(0, open);

            // An open generic's argument list is replaced by one comma fewer than its type
            // parameters. For example, global::A.IRepo<T1, T2> becomes global::A.IRepo<,>, the
            // unbound form that typeof accepts.
            return genericTypeName + "<" + new string(',', symbol.TypeParameters.Count() - 1) + ">";
        }

        /// <summary>
        /// The name as emitted text must write it to bind in any namespace, e.g.
        /// global::A.Foo&lt;global::A.Bar&gt;.
        /// </summary>
        public static string ToFullName(this ITypeSymbol symbol)
        {
            return symbol.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
        }

        /// <summary>
        /// Yields the type's own attributes first, then those of each base type from nearest to
        /// root. Every attribute on a base is included whether or not it is marked as inherited.
        /// </summary>
        public static IEnumerable<AttributeData> GetAllAttributes(this INamedTypeSymbol symbol)
        {
            foreach (var attribute in symbol.GetAttributes())
            {
                yield return attribute;
            }

            if (symbol.BaseType is not null)
            {
                foreach (var attribute in GetAllAttributes(symbol.BaseType))
                {
                    yield return attribute;
                }
            }
        }

        /// <summary>
        /// Returns true at the first matching pattern. Without a backtick the name must be equal;
        /// otherwise it must start with the part before the backtick, so "A.Foo`1" matches
        /// "A.Foo&lt;int&gt;". A null name never matches, and no patterns give false.
        /// </summary>
        public static bool IsMatch(this string? attributeName, params string[] patterns)
        {
            foreach (var pattern in patterns)
            {
                var index = pattern.IndexOf("`");

                var name = index != -1 ? pattern.Substring(0, index) : pattern;

                bool compare(string? s) => index == -1 ? s == name : s?.StartsWith(name) ?? false;

                if (compare(attributeName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Results are grouped by name in the order given, each group holding the type's matches
        /// followed by its base chain's. An attribute matching two names is yielded twice.
        /// </summary>
        public static IEnumerable<AttributeData> GetAllAttributes(this INamedTypeSymbol symbol, params string[] names)
        {
            foreach (var name in names)
            {
                var index = name.IndexOf("`");

                var nameLocal = index != -1 ? name.Substring(0, index) : name;

                bool compare(string? s) => index == -1 ? s == nameLocal : s?.StartsWith(nameLocal) ?? false;

                foreach (var attribute in symbol.GetAttributes())
                {
                    if (compare(attribute.AttributeClass?.ToString()))
                    {
                        yield return attribute;
                    }
                }

                if (symbol.BaseType is not null)
                {
                    foreach (var itemAttribute in GetAllAttributes(symbol.BaseType))
                    {
                        if (compare(itemAttribute.AttributeClass?.ToString()))
                        {
                            yield return itemAttribute;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same matching as above, but only on attributes written directly on this type.
        /// </summary>
        public static IEnumerable<AttributeData> GetAttributes(this INamedTypeSymbol symbol, params string[] names)
        {
            foreach (var name in names)
            {
                var index = name.IndexOf("`");

                var nameLocal = index != -1 ? name.Substring(0, index) : name;

                bool compare(string? s) => index == -1 ? s == nameLocal : s?.StartsWith(nameLocal) ?? false;

                foreach (var attribute in symbol.GetAttributes())
                {
                    if (compare(attribute.AttributeClass?.ToString()))
                    {
                        yield return attribute;
                    }
                }
            }
        }

        /// <summary>
        /// Walks from the nearest base type to the root and yields each base carrying a matching
        /// attribute directly; the type itself is never tested.
        /// </summary>
        public static IEnumerable<INamedTypeSymbol> GetBaseTypesWithAttributes(this INamedTypeSymbol symbol, params string[] names)
        {
            if (symbol.BaseType is not null)
            {
                if (symbol.BaseType.GetAttributes(names).Any())
                {
                    yield return symbol.BaseType;
                }

                foreach (var baseTypeWithAttribute in GetBaseTypesWithAttributes(symbol.BaseType, names))
                {
                    yield return baseTypeWithAttribute;
                }
            }
        }

        /// <summary>
        /// Goes depth first through nested namespaces and needs an exact display-string match, so a
        /// generic attribute must be named in its closed form. Types nested inside other types are
        /// not visited, because a namespace's GetTypeMembers returns only the types declared
        /// directly in it.
        /// </summary>
        public static IEnumerable<INamedTypeSymbol> GetAllTypesWithAttribute(this INamespaceSymbol symbol, string name)
        {
            foreach (var type in symbol.GetTypeMembers())
            {
                if (type.GetAttributes().Any(a => a.AttributeClass?.ToString() == name))
                {
                    yield return type;
                }
            }

            foreach (var namespaceSymbol in symbol.GetNamespaceMembers())
            {
                foreach (var namedTypeSymbol in GetAllTypesWithAttribute(
                             namespaceSymbol,
                             name))
                {
                    yield return namedTypeSymbol;
                }
            }
        }
    }
}
