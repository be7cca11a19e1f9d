/*
 * Reads attribute arguments in two forms: as compiled values from AttributeData, and as source
 * text from AttributeSyntax. GetSyntax links the two by returning the syntax the attribute was
 * written with. A caller can therefore read a value semantically and, where it needs the exact
 * expression to copy into emitted code, read the same argument by name or position from the
 * syntax. Generic type arguments of the attribute class can likewise be read either as bound
 * symbols or as written text.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Platform.DependencyInjection.SourceGenerators
{
    public static class AttributeDataExtensions
    {
        /// <summary>
        /// Named arguments win over constructor arguments: with both given, a matching named value
        /// is returned before the constructor arguments are looked at. A constructor argument is
        /// found by its parameter's name; the position is used only when the constructor is unknown.
        /// </summary>
        public static TValue? GetAttributeValue<TValue>(
            this AttributeData attribute,
            string? propertyName = null,
            int? position = null,
            TValue? @default = default)
        {
            if (propertyName is not null)
            {
                // need to search properties because property declaration order
                foreach (var argument in attribute.NamedArguments)
                {
                    if (argument.Key == propertyName)
                    {
                        var value = ToValue<TValue>(argument.Value);
                        // A named value the compiler could not bind, or one of another type, is
                        // skipped so the constructor arguments still get a chance; a null named
                        // value is accepted and returned.
                        if (argument.Value.Kind != TypedConstantKind.Error
                            && value is TValue or null)
                        {
                            return (TValue?)value;
                        }
                    }
                }
            }

            var parameters = attribute.AttributeConstructor?.Parameters;
            if (propertyName is not null && parameters is not null)
            {
                // With a known constructor and a name, the name replaces any position passed in.
                // For parameters (string name, int count), "count" gives position 1. A name
                // matching no parameter makes FirstOrDefault return null and IndexOf return -1, so
                // the check below returns the default.
                position = parameters.Value.IndexOf(parameters.Value.FirstOrDefault(p => p.Name == propertyName));
            }

            // Constructor arguments are only used when the position lies inside the argument
            // list; otherwise the default is returned.
            if (!attribute.ConstructorArguments.IsEmpty && position is >= 0)
            {
                if (position.Value < attribute.ConstructorArguments.Length)
                {
                    var argument = attribute.ConstructorArguments[position.Value];
                    var value = ToValue<TValue>(argument);
                    // Unlike the named path, a null constructor value fails the TValue test and
                    // falls through to the default.
                    if (argument.Kind != TypedConstantKind.Error && value is TValue)
                    {
                        return (TValue?)value;
                    }
                }
            }

            return @default;
        }

        /// <summary>
        /// Same lookup, in the argument names the generators call it with.
        /// </summary>
        public static TValue? GetAttributeValue<TValue>(
            this AttributeData attribute,
            string propertyName,
            int nameFilter,
            TValue? defaultValue = default)
            => attribute.GetAttributeValue(propertyName, (int?)nameFilter, defaultValue);

        /// <summary>
        /// A PropertyAccessibility value read as a string becomes its C# keywords, e.g. Protected
        /// gives "protected" and Public | Static gives "public static".
        /// </summary>
        private static object? ToValue<TValue>(TypedConstant constant)
        {
            // Any other request, including a PropertyAccessibility read as int, gets the raw
            // constant unchanged.
            if (typeof(TValue) != typeof(string) || constant.Type?.Name != "PropertyAccessibility" || constant.Value is not int flags)
            {
                return constant.Value;
            }

            var keywords = new List<string>();
            // The low two bits select the access level, and bit 17 adds internal. For example, 2 |
            // 1<<17 gives "protected internal" and 1<<17 alone gives "internal". With public or
            // private, bit 17 is ignored; bit 16 appends static and bit 18 appends virtual.
            switch (flags & 3)
            {
                case 1: keywords.Add("public"); break;
                case 2: keywords.Add((flags & (1 << 17)) != 0 ? "protected internal" : "protected"); break;
                case 3: keywords.Add("private"); break;
                default: if ((flags & (1 << 17)) != 0) keywords.Add("internal"); break;
            }
            if ((flags & (1 << 16)) != 0) keywords.Add("static");
            if ((flags & (1 << 18)) != 0) keywords.Add("virtual");
            return string.Join(" ", keywords);
        }

        public static AttributeSyntax? GetSyntax(
            this AttributeData attribute,
            CancellationToken cancellationToken = default)
        {
            // Returns null when the attribute has no source syntax, as for one read from a
            // referenced assembly's metadata, or when the node is not an AttributeSyntax.
            return attribute.ApplicationSyntaxReference?.GetSyntax(
                       cancellationToken) as AttributeSyntax;
        }

        public static string? GetAttributeDeclaration(
            this AttributeSyntax syntax,
            string? propertyName = null,
            int? position = null,
            string? @default = null)
        {
            // An attribute written without parentheses has no argument list.
            if (syntax.ArgumentList is null)
            {
                return @default;
            }

            // The name: form, which binds a constructor parameter, is searched before the name =
            // form, which sets a property. The expression comes back exactly as written, e.g.
            // "typeof(Foo)".
            if (propertyName is not null)
            {
                // need to search properties because property declaration order
                var argumentSyntax =
                    (from a in syntax.ArgumentList.Arguments
                     where a.NameColon?.Name.Identifier.ValueText == propertyName
                     select a).FirstOrDefault()
                    ?? (from a in syntax.ArgumentList.Arguments
                        where a.NameEquals?.Name.Identifier.ValueText == propertyName
                        select a).FirstOrDefault();
                if (argumentSyntax is not null)
                {
                    return argumentSyntax.Expression.ToString();
                }
            }

            if (position.HasValue)
            {
                if (position.Value < syntax.ArgumentList.Arguments.Count)
                {
                    // A positional lookup only accepts an unnamed argument, so a named argument
                    // sitting at that index yields the default instead of a value meant for
                    // something else.
                    if (syntax.ArgumentList.Arguments[position.Value].NameColon == null
                        && syntax.ArgumentList.Arguments[position.Value].NameEquals == null)
                    {
                        return syntax.ArgumentList.Arguments[position.Value].Expression.ToString();
                    }
                }
            }

            return @default;
        }

        public static string? GetAttributeGenericTypeArgument(
            this AttributeSyntax syntax,
            int position)
        {
            // Only a name parsed as a GenericNameSyntax, such as Foo<Bar>, yields a type argument;
            // any other name shape returns null.
            if (syntax.Name is not GenericNameSyntax genericSyntax)
            {
                return null;
            }

            if (genericSyntax.TypeArgumentList.Arguments.Count <= position)
            {
                return null;
            }

            // The text stays as it appears in source, so an alias or an unqualified name is not
            // resolved.
            return genericSyntax.TypeArgumentList.Arguments[position].ToString();
        }

        public static ITypeSymbol? GetAttributeGenericTypeArgument(
            this AttributeData attribute,
            int position)
        {
            if (attribute.AttributeClass is null)
            {
                return null;
            }

            if (attribute.AttributeClass.TypeArguments.Length <= position)
            {
                return null;
            }

            // This form reads the bound type arguments of the attribute class, so it gives
            // resolved symbols where the syntax form gives only text.
            return attribute.AttributeClass.TypeArguments[position];
        }
    }
}
