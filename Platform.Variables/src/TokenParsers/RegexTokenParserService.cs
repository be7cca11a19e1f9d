/*
 * Reads raw regex text from after a caret up to an unescaped dollar sign and returns it as a regex
 * fragment without the delimiters.
 */
using System.Threading;
using Platform.Variables;
using Platform.Variables.Models;
using Platform.DependencyInjection;
using System.Text;

namespace Platform.Variables.TokenParsers
{
    [Singleton,ServiceAlias<ITokenParserService>]
    internal class RegexTokenParserService : ITokenParserService
    {
        public async Task<string> ParseTokenAsync(char c, TextParserContext parser, CancellationToken cancellationToken)
        {
            return c == '^' ? ParseRegexString(parser) : null;
        }

        public string ParseRegexString(TextParserContext parser)
        {
            var escaped = false;
            var builder = new StringBuilder();
            while (parser.HasMoreData)
            {
                var ch = parser.Read();
                // Escapes are kept as regex escapes, except that \$ becomes a bare $ end anchor.
                // For example, \d+\$$ after the caret yields \d+$.
                if (escaped)
                {
                    if(ch != '$') builder.Append('\\');
                    builder.Append(ch);
                    escaped = false;
                    continue;
                }
                if (ch == '$') return builder.ToString();
                if (ch == '\\') escaped = true;
                else builder.Append(ch);
            }

            // Without a closing dollar sign, everything up to the end of the input is returned.
            return builder.ToString();
        }
    }
}
