/*
 * A backslash makes the following character literal text and consumes it, so later parsers never
 * see that character. A backslash at the end of the input stays as itself.
 */
using Platform.Variables;
using Platform.Variables.Models;
using Platform.DependencyInjection;

namespace Platform.Variables.TokenParsers
{
    [Singleton,ServiceAlias<ITokenParserService>]
    internal class EscapeTokenParserService : ITokenParserService
    {
        public async Task<string> ParseTokenAsync(char c, TextParserContext parser, CancellationToken cancellationToken)
        {
            return c == '\\' ? ParseEscapeToken(parser) : null;
        }

        public string ParseEscapeToken(TextParserContext parser)
        {
            if (parser.HasMoreData) return parser.Read().ToString();
            return @"\";
        }
    }
}
