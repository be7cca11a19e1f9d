/*
 * Reads a double-quoted string after its opening quote and returns its content without the quotes.
 */
using System.Threading;
using Platform.Variables;
using Platform.Variables.Models;
using Platform.DependencyInjection;
using System.Text;

namespace Platform.Variables.TokenParsers
{
    [Singleton,ServiceAlias<ITokenParserService>]
    internal class QuotedStringTokenParserService : ITokenParserService
    {
        public async Task<string> ParseTokenAsync(char c, TextParserContext parser, CancellationToken cancellationToken)
        {
            return c == '"' ? ParseQuotedString(parser) : null;
        }

        /// <summary>
        /// A backslash escapes the next character and is dropped, so the input a\"b" yields a"b.
        /// Input that ends before the closing quote returns what was read so far.
        /// </summary>
        public string ParseQuotedString(TextParserContext parser)
        {
            var escaped = false;
            var builder = new StringBuilder();
            while (parser.HasMoreData)
            {
                var ch = parser.Read();
                if (escaped)
                {
                    builder.Append(ch);
                    escaped = false;
                    continue;
                }
                if (ch == '"') return builder.ToString();
                if (ch == '\\') escaped = true;
                else builder.Append(ch);
            }

            return builder.ToString();
        }
    }
}
