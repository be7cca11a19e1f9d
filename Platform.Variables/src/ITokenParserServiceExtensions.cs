/*
 * Offers the current character to each token parser in turn and returns the first non-null text.
 * Null means no parser claimed the character, so the order of the list sets precedence.
 */
using System.Threading;

namespace Platform.Variables
{
    internal static class ITokenParserServiceExtensions
    {
        public static async Task<string> RunAllAsync(this IEnumerable<ITokenParserService> services, char c, Models.TextParserContext context, CancellationToken cancellationToken)
        {
            foreach (var parser in services)
            {
                var result = await parser.ParseTokenAsync(c, context, cancellationToken);
                if (result is not null) return result;
            }
            return null;
        }
    }
}
