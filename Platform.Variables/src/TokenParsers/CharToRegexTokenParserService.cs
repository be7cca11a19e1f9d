/*
 * Turns one template character into regex: a space matches zero or more horizontal blanks, a
 * newline matches one or more line breaks, and any other character matches itself. It never
 * returns null.
 */
using System.Text.RegularExpressions;
using Platform.Variables;
using Platform.Variables.Models;
using Platform.DependencyInjection;

namespace Platform.Variables.TokenParsers
{
    [Singleton,ServiceAlias<ITokenParserService>]
    internal class CharToRegexTokenParserService : ITokenParserService
    {
        public async Task<string> ParseTokenAsync(char c, TextParserContext parser, CancellationToken cancellationToken)
        {
            return c switch
            {
                ' ' => @"[\t\p{Zs}]*",
                '\n' => @"[\r\n]+",
                '/' => @"\/",
                _ => Regex.Escape($"{c}")
            };
        }
    }
}
