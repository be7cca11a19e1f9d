/*
 * Contract for a parser that handles the read character c and reads further through the shared
 * TextParserContext.
 */
using System.Threading;
using System.Threading.Tasks;
using Platform.Variables.Models;

namespace Platform.Variables
{
    internal interface ITokenParserService
    {
        Task<string> ParseTokenAsync(char c, TextParserContext parser, CancellationToken cancellationToken);
    }
}
