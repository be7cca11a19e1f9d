using System.Text;
using Platform.DependencyInjection;
using Platform.Variables.Models;

namespace Platform.Variables
{
    /// <summary>
    /// Reads the text one character at a time; the first token parser that claims a character
    /// gives the output for it, other characters are copied as they are.
    /// </summary>
    [Singleton(typeof(ITextParserService))]
    internal class TextParserService : ITextParserService
    {
        public async Task<string> ParseTextAsync(TextParserContext context, CancellationToken cancellationToken)
        {
            var result = new StringBuilder();
            while (context.HasMoreData)
            {
                var c = context.Read();
                result.Append(await context.TokenParsers.RunAllAsync(c, context, cancellationToken) ?? c.ToString());
            }
            return result.ToString();
        }
    }
}
