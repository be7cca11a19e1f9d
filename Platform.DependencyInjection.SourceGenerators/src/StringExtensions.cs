/*
 * Converts names between casing styles for generated code. SplitForCase breaks a string into
 * lower-case words, which ToCamelCase and ToPascalCase join back together with capitals. Stringify
 * wraps a string in double quotes for emitted code and turns null into the text null.
 */
using System.Collections.Generic;
using System.Linq;

namespace Platform.DependencyInjection.SourceGenerators
{
    public static class StringExtensions
    {
        public static string Stringify(this string? source)
        {
            if (source is null)
            {
                return "null";
            }

            return $"\"{source}\"";
        }

        private static IEnumerable<string> SplitForCase(this string? source)
        {
            if (source is not null)
            {
                source = source.Replace("  ", " ").Trim();

                // Text with separators, or text that is all one case, is lowered first, so only
                // mixed-case words without separators split at capitals. That way "HTTP_SERVER"
                // becomes http, server rather than breaking at every capital.
                if (source.IndexOfAny(new[] { ' ', '_', '-' }) != -1
                    || !source.Any(s => char.IsLower(s))
                    || !source.Any(s => char.IsUpper(s)))
                {
                    source = source.ToLower();
                }

                var start = 0;

                // Split element logically by underscore, dash, space or uppercase letter
                for (var i = 0; i < source.Length; i++)
                {
                    // "myFooBar" yields my, foo, bar, and "my-foo" yields my, foo. Two separators
                    // in a row yield an empty word, which disappears when the words are joined.
                    if (source[i] is ' ' or '_' or '-')
                    {
                        yield return source.Substring(start, i - start).ToLower();

                        start = i + 1;
                    }
                    else
                    {
                        // The i != 0 test keeps a leading capital from producing an empty first
                        // word.
                        if (char.IsUpper(source[i]) && i != 0)
                        {
                            // Add last element
                            yield return source.Substring(start, i - start).ToLower();

                            start = i;
                        }
                    }
                }

                // Add remaining
                if (start != source.Length)
                {
                    yield return source.Substring(start).ToLower();
                }
            }
        }

        private static string? Capitalize(this string? source)
        {
            if (source is null)
            {
                return null;
            }

            if (source.Length == 0)
            {
                return "";
            }

            return $"{char.ToUpper(source[0])}{source.Substring(1)}";
        }

        public static string? ToCamelCase(this string? source)
        {
            if (source is null)
            {
                return null;
            }

            var parts = SplitForCase(source).ToArray();

            // "user_id" splits into user, id and becomes "userId", while ToPascalCase gives
            // "UserId".
            return string.Join("", parts.Select((part, index) => index == 0 ? part : Capitalize(part)));
        }

        public static string? ToPascalCase(this string? source)
        {
            if (source is null)
            {
                return null;
            }

            var parts = SplitForCase(source).ToArray();

            return string.Join("", parts.Select(part => Capitalize(part)));
        }
    }
}
